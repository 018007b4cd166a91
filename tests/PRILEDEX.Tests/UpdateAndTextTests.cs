/*
 * Tests the update window against a LocalHttpServer, the about window's temporary switch to
 * English, and ResUI's texts in three cultures. Each UI test runs through TestEnv.RunOnUi and
 * opens the main window first. OpenUpdateWindow points the shared config at a server, opens the
 * UpdateWindow through the main view model, and then runs that window's own check. Status
 * assertions look for Korean words, so they rely on Korean being the current culture.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PRILEDEX.Desktop.Views;
using PRILEDEX.Shared.Resources;
using PRILEDEX.Shared.ViewModels;
using ServiceLib.Common;

namespace PRILEDEX.Tests;

/// <summary>The update window against a local release server, the about window, and ResUI's languages.</summary>
public class UpdateAndTextTests
{
    /// <summary>
    /// Mihomo and sing-box are switched off before the second CheckUpdateCommand, so the check
    /// covers only the remaining components.
    /// </summary>
    private static async Task<UpdateViewModel> OpenUpdateWindow(string releaseServerUrl)
    {
        TestEnv.Config.ReleaseServerUrl = releaseServerUrl;
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        await TestEnv.Run(viewModel.CheckUpdateCommand);
        // Last takes the most recently listed UpdateWindow if more than one is open.
        var window = TestApp.Lifetime.Windows.OfType<UpdateWindow>().Last();
        var updateViewModel = (UpdateViewModel)window.DataContext!;
        updateViewModel.MihomoEnabled = false;
        updateViewModel.SingBoxEnabled = false;
        await TestEnv.Run(updateViewModel.CheckUpdateCommand);
        window.Close();
        return updateViewModel;
    }

    private static Button FindButton(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    [Fact]
    public Task Update_check_marks_the_latest_and_the_downloaded_components() => TestEnv.RunOnUi(async () =>
    {
        using var releases = new LocalHttpServer();
        // The manifest reports the entry assembly's own version, so v2rayN is reported as latest
        // ("최신") instead of being downloaded.
        releases.Set("/v2rayn/latest.json", $"{{\"version\":\"{Assembly.GetEntryAssembly()!.GetName().Version}\",\"file\":\"app.zip\"}}");
        // The xray manifest names xray.zip, and its body "core" is read back from the bin path
        // after the check.
        releases.Set("/xray/latest.json", "{\"version\":\"v99.1.0\",\"file\":\"xray.zip\"}");
        releases.Set("/xray/xray.zip", "core");
        releases.Set("/geo/geoip.dat", "ip");
        releases.Set("/geo/geosite.dat", "site");

        var update = await OpenUpdateWindow(releases.Url);

        Assert.True(update.V2rayNUpdated, update.V2rayNStatus);
        Assert.Contains("최신", update.V2rayNStatus);
        Assert.True(update.XrayUpdated, update.XrayStatus);
        Assert.Equal("core", File.ReadAllText(Utils.GetBinPath("xray/xray.zip")));
        Assert.True(update.GeoFilesUpdated, update.GeoFilesStatus);
        Assert.Equal("site", File.ReadAllText(Utils.GetBinPath("geosite.dat")));
        Assert.False(update.MihomoUpdated);
    });

    [Fact]
    public Task Update_check_against_a_silent_server_marks_nothing() => TestEnv.RunOnUi(async () =>
    {
        // Nothing listens on a fresh free port, so every request fails and the statuses report
        // "실패".
        var update = await OpenUpdateWindow($"http://127.0.0.1:{TestEnv.FreePort()}");

        Assert.False(update.V2rayNUpdated || update.XrayUpdated || update.GeoFilesUpdated);
        Assert.Contains("실패", update.XrayStatus);
        Assert.Contains("실패", update.GeoFilesStatus);
    });

    [Fact]
    public Task About_window_shows_english_and_gives_the_language_back() => TestEnv.RunOnUi(async () =>
    {
        var (window, viewModel) = await TestEnv.OpenMainWindow();
        viewModel.CurrentTab = 1;
        // RunJobs lets the switched tab render before its button is searched for.
        Dispatcher.UIThread.RunJobs();

        FindButton(window, ResUI.AppInfo).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var about = TestApp.Lifetime.Windows.OfType<AboutWindow>().Single();
        // While the about window is open, ResUI is in English and the main window re-renders as
        // "Home". Closing it restores Korean.
        Assert.Equal("en", ResUI.Culture.Name);
        Assert.Equal("App Info", about.Title);
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(FindButton(window, "Home"));

        about.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("ko", ResUI.Culture.Name);
        Assert.NotNull(FindButton(window, "홈"));
    });

    [Fact]
    public void Texts_read_in_korean_english_and_chinese()
    {
        // The culture is static state shared by all tests, so it is saved and restored. ToList
        // runs every switch before the restore.
        var original = ResUI.Culture;
        var texts = new[] { "ko", "en", "zh" }.Select(language =>
        {
            ResUI.Culture = CultureInfo.GetCultureInfo(language);
            return ResUI.Connect;
        }).ToList();
        ResUI.Culture = original;

        Assert.Equal(new[] { "연결", "Connect", "连接" }, texts);
    }
}
