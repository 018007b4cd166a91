using System;
using System.Reactive.Concurrency;
using System.Threading;
using Avalonia;
using Avalonia.Threading;
using ReactiveUI;
using ServiceLib.Manager;

namespace PRILEDEX.Desktop;

internal static class Program
{
    /// <summary>
    /// Set by a second launch so that the first one shows its window again. It stays null where
    /// the platform has no named EventWaitHandle (Linux).
    /// </summary>
    public static EventWaitHandle? ProgramStarted { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset, "PRILEDEX_ProgramStarted", out var createdNew);
            if (!createdNew)
            {
                // A second launch wakes the first one and exits.
                ProgramStarted.Set();
                return;
            }
        }
        catch (PlatformNotSupportedException)
        {
            ProgramStarted = null;
        }

        AppManager.Instance.InitConfig();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // ReactiveCommand and App's ObserveOn run their continuations on Avalonia's UI thread.
            .AfterSetup(_ => RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new AvaloniaSynchronizationContext()));
    }
}
