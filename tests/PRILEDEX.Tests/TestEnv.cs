using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using PRILEDEX.Desktop;
using PRILEDEX.Desktop.Views;
using PRILEDEX.Shared.Models;
using PRILEDEX.Shared.ViewModels;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRILEDEX.Tests;

/// <summary>
/// The program's App, as Program builds it, on Avalonia's headless platform, in a desktop lifetime as a start with the
/// system (--minimized) gives it.
/// </summary>
public class TestApp
{
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { Args = ["--minimized"] };

    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// One environment for the whole run: HOME in a temporary folder (AppSettings, gsettings' keyfile),
/// a fresh ServiceLib config folder, and one headless Avalonia session.
/// </summary>
public static class TestEnv
{
    /// <summary>Set up once: the environment, then the App on its own UI thread.</summary>
    private static readonly Lazy<Task> _uiThread = new(() =>
    {
        var home = Directory.CreateTempSubdirectory("priledex-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", "keyfile");
        foreach (var dir in new[] { "guiConfigs", "binConfigs", "bin" })
        {
            var path = Path.Combine(Utils.StartupPath(), dir);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        AppManager.Instance.InitConfig().LocalPort = FreePort();

        var ready = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            TestApp.BuildAvaloniaApp().SetupWithLifetime(TestApp.Lifetime);
            MainWindowAtStart = TestApp.Lifetime.MainWindow;
            ready.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true };
        thread.Start();
        return ready.Task;
    });

    public static Config Config => AppManager.Instance.Config!;

    /// <summary>The lifetime's main window right after the App's set-up, which the lifetime's start would show.</summary>
    public static Avalonia.Controls.Window? MainWindowAtStart { get; private set; }

    /// <summary>Runs the test body on the UI thread, after clearing the stored servers, subscriptions and settings
    /// and putting the core's settings back to their defaults.</summary>
    public static async Task RunOnUi(Func<Task> body)
    {
        await _uiThread.Value;
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await CoreManager.Instance.CoreStop();
            foreach (var profile in await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync())
            {
                await SQLiteHelper.Instance.DeleteAsync(profile);
            }
            foreach (var sub in await SQLiteHelper.Instance.TableAsync<SubItem>().ToListAsync())
            {
                await SQLiteHelper.Instance.DeleteAsync(sub);
            }
            File.Delete(AppSettings.GetConfigPath());
            // The core's settings as a start without stored settings hands them on; an earlier test may have changed them.
            var defaults = new AppSettings();
            (Config.EnableTun, Config.RuleMode, Config.SysProxyType) = (defaults.EnableTun, defaults.RoutingMode, defaults.SystemProxyType);
            try
            {
                await body();
            }
            finally
            {
                await CoreManager.Instance.CoreStop();
            }
        });
    }

    /// <summary>The main window as the program opens it, with the view model it creates.</summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> OpenMainWindow()
    {
        var window = new MainWindow();
        TestApp.Lifetime.MainWindow = window;
        window.Show();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        await WaitUntil(() => viewModel.StatusMessage.Length > 0);
        return (window, viewModel);
    }

    public static Task Run(ICommand command, object? parameter = null)
    {
        return command switch
        {
            ReactiveCommand<Unit, Unit> plain => plain.Execute().ToTask(),
            ReactiveCommand<ServerDisplayItem?, Unit> row => row.Execute((ServerDisplayItem?)parameter).ToTask(),
            _ => throw new ArgumentException("unknown command type"),
        };
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.ElapsedMilliseconds > timeoutMs)
            {
                throw new TimeoutException("condition not met");
            }
            await Task.Delay(50);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string VlessLink(string id, int port, string name) =>
        $"vless://{id}@127.0.0.1:{port}?encryption=none&type=tcp&security=none#{Uri.EscapeDataString(name)}";

    public static string Base64(params string[] lines) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines)));
}

/// <summary>An HTTP server on 127.0.0.1 that serves fixed bodies by path.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; }

    public LocalHttpServer()
    {
        Url = $"http://127.0.0.1:{TestEnv.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public void Set(string path, string body) => Files[path] = System.Text.Encoding.UTF8.GetBytes(body);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            var found = Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
            context.Response.StatusCode = found ? 200 : 404;
            if (found)
            {
                await context.Response.OutputStream.WriteAsync(body);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A VLESS server on 127.0.0.1, served by v2ray, that forwards to wherever it is asked.</summary>
public sealed class V2rayVlessServer : IDisposable
{
    private readonly Process _process;

    public int Port { get; } = TestEnv.FreePort();
    public string Id { get; } = Guid.NewGuid().ToString();

    public V2rayVlessServer()
    {
        var config = Path.Combine(Directory.CreateTempSubdirectory("vless").FullName, "server.json");
        File.WriteAllText(config, $$$"""
            {"log":{"loglevel":"none"},"inbounds":[{"listen":"127.0.0.1","port":{{{Port}}},"protocol":"vless","settings":{"clients":[{"id":"{{{Id}}}"}],"decryption":"none"}}],
             "outbounds":[{"protocol":"freedom"}]}
            """);
        _process = Process.Start(new ProcessStartInfo("v2ray", $"-config {config}"))!;
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
