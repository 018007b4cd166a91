/*
 * Starts the Avalonia desktop app and keeps it living in the system tray. On start it extracts
 * bundled binaries and builds a localized tray menu, which is rebuilt when the culture changes. It
 * then either opens the main window hidden (the --minimized argument) or shows a splash window
 * that hands over to a fading-in main window. Closing the main window by the user only hides it,
 * while the tray menu can show the window, toggle the connection through the view model, or
 * disconnect and shut down. Every path that creates the main window also subscribes shutdown
 * requests from AppEvents to the lifetime's Shutdown.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PRILEDEX.Desktop.Helpers;
using PRILEDEX.Desktop.Views;
using PRILEDEX.Shared.ViewModels;
using ReactiveUI; // For RxApp.MainThreadScheduler
using ServiceLib.Events;
using System.Reactive.Linq;
using Avalonia.Threading;
using PRILEDEX.Shared.Resources;

namespace PRILEDEX.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Created once by the splash hand-over, its fallback or StartWithoutSplash, and stays null
    /// until then, so the tray handlers do nothing before it exists.
    /// </summary>
    private MainWindow? _mainWindow;
    /// <summary>
    /// Taken from the main window's DataContext; it is null if that is not a MainWindowViewModel,
    /// and every user of it checks for that.
    /// </summary>
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Set before any window is created, so a second call of OnFrameworkInitializationCompleted
    /// returns early instead of building another set of windows.
    /// </summary>
    private bool _isInitializing = false;
    private TrayIcon? _trayIcon;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Extract bundled binaries from embedded resources
        BinaryExtractor.ExtractBinaries();

        // Create tray icon menu
        CreateTrayMenu();

        // Subscribe to culture changed event to update tray menu language
        ResUI.CultureChanged += (s, e) =>
        {
            // The whole menu is rebuilt because the item headers are read from ResUI only when the
            // items are created.
            CreateTrayMenu();
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The early return also skips the base call at the end of this method.
            if (_isInitializing)
                return;

            _isInitializing = true;

            if (desktop.Args?.Contains("--minimized") == true)
            {
                StartWithoutSplash(desktop, false);
                // The base call is made here because the early return skips the one at the end of
                // the method.
                base.OnFrameworkInitializationCompleted();
                return;
            }

            try
            {
                SplashWindow splashWindow = new();

                desktop.MainWindow = splashWindow;

                // The hand-over runs only after the splash is on screen, so the splash is visible
                // for at least the 1500 ms delay.
                splashWindow.Opened += async (_, _) =>
                {
                    try
                    {
                        await Task.Delay(1500);

                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            _mainWindow = new MainWindow();
                            _viewModel = _mainWindow.DataContext as MainWindowViewModel;

                            // Keep app running in tray instead of exiting
                            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                            // Handle window closing to minimize to tray instead of exit
                            _mainWindow.Closing += MainWindow_Closing;

                            // Listen for shutdown requests
                            AppEvents.ShutdownRequested
                                .AsObservable()
                                .ObserveOn(RxApp.MainThreadScheduler)
                                .Subscribe(byUser => desktop.Shutdown());

                            // The window is shown fully transparent first so that the splash stays
                            // the only visible window until the fade-in begins.
                            _mainWindow.Opacity = 0;
                            _mainWindow.Show();

                            await Task.Delay(100);

                            // The lifetime's main window is switched only after the new window has
                            // been shown, so the splash is no longer treated as the main window
                            // when it closes afterwards.
                            desktop.MainWindow = _mainWindow;

                            var fadeInDuration = TimeSpan.FromMilliseconds(300);
                            var startTime = DateTime.Now;

                            // Opacity follows elapsed time rather than a step count, so slow
                            // frames do not stretch the fade. Example: 150 ms after the start,
                            // progress is 150 / 300, giving opacity 0.5. The 16 ms delay gives
                            // about 60 updates per second.
                            while (DateTime.Now - startTime < fadeInDuration)
                            {
                                var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
                                var progress = elapsed / fadeInDuration.TotalMilliseconds;
                                _mainWindow.Opacity = progress;

                                await Task.Delay(16);
                            }

                            // The last value inside the loop is always below 1, so full opacity is
                            // set explicitly.
                            _mainWindow.Opacity = 1;

                            await splashWindow.FadeOutAndClose();
                        });
                    }
                    catch
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // A failure after the window was created reuses that window and keeps
                            // its subscriptions, so the Closing handler and the shutdown
                            // subscription are not added twice.
                            if (_mainWindow == null)
                            {
                                _mainWindow = new MainWindow();
                                _viewModel = _mainWindow.DataContext as MainWindowViewModel;
                                // Unlike the other paths, this fallback uses OnMainWindowClose as
                                // its shutdown mode.
                                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                                _mainWindow.Closing += MainWindow_Closing;

                                // Listen for shutdown requests
                                AppEvents.ShutdownRequested
                                    .AsObservable()
                                    .ObserveOn(RxApp.MainThreadScheduler)
                                    .Subscribe(byUser => desktop.Shutdown());
                            }

                            desktop.MainWindow = _mainWindow;
                            _mainWindow.Show();

                            splashWindow.Close();
                        });
                    }
                };

                splashWindow.Show();
            }
            catch
            {
                // Fallback: show main window directly
                StartWithoutSplash(desktop, true);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Creates the main window without the splash; it is shown unless the program was started
    /// with the system (--minimized), where it waits in the tray.
    /// </summary>
    private void StartWithoutSplash(IClassicDesktopStyleApplicationLifetime desktop, bool show)
    {
        _mainWindow = new MainWindow();
        _viewModel = _mainWindow.DataContext as MainWindowViewModel;

        // With explicit shutdown, hiding or closing windows never ends the process; only
        // desktop.Shutdown does, through the tray Exit item or a shutdown request.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _mainWindow.Closing += MainWindow_Closing;

        // The lifetime shows its main window when it starts, so a start in the tray leaves it
        // unset until ShowMainWindow.
        if (show)
        {
            desktop.MainWindow = _mainWindow;
            _mainWindow.Show();
        }

        // Listen for shutdown requests
        AppEvents.ShutdownRequested
            .AsObservable()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(byUser => desktop.Shutdown());
    }

    /// <summary>
    /// A user close is cancelled and turned into a hide. A close caused by the OS or by application
    /// shutdown is allowed to go through.
    /// </summary>
    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // If closing by user (clicking X button), minimize to tray instead
        if (e.CloseReason == WindowCloseReason.WindowClosing ||
            e.CloseReason == WindowCloseReason.OwnerWindowClosing)
        {
            e.Cancel = true;
            _mainWindow?.Hide();
        }
        // If closing by system shutdown or application exit, allow closing
        else if (e.CloseReason == WindowCloseReason.OSShutdown ||
                 e.CloseReason == WindowCloseReason.ApplicationShutdown)
        {
            // Disconnect VPN before closing
            if (_viewModel?.IsConnected == true)
            {
                try
                {
                    // Blocks the UI thread for at most three seconds so that a slow disconnect
                    // cannot hold up the exit. Wait throws if the task faults, which is why it
                    // sits inside the try.
                    _viewModel.DisconnectAsync().Wait(TimeSpan.FromSeconds(3));
                }
                catch
                {
                    // Ignore disconnect errors during shutdown
                }
            }
            // Allow close
            e.Cancel = false;
        }
    }

    private void TrayIcon_Clicked(object? sender, EventArgs e)
    {
        // Click on tray icon shows main window
        ShowMainWindow();
    }

    private void MenuShowWindow_Click(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }
    private void MenuConnect_Click(object? sender, EventArgs e)
    {
        // Connect and disconnect share one toggle command. Without this check, Connect would
        // disconnect an active session or restart one that is still connecting.
        if (_viewModel != null && !_viewModel.IsConnected && !_viewModel.IsConnecting)
        {
            _viewModel.ToggleConnectionCommand.Execute(null);
        }
    }
    private void MenuDisconnect_Click(object? sender, EventArgs e)
    {
        // The toggle runs only when a connection is active, so Disconnect can never start a new
        // connection.
        if (_viewModel != null && _viewModel.IsConnected)
        {
            _viewModel.ToggleConnectionCommand.Execute(null);
        }
    }

    private async void MenuExit_Click(object? sender, EventArgs e)
    {
        // Disconnect VPN before exiting
        if (_viewModel?.IsConnected == true)
        {
            // Awaited in full before shutdown, with no timeout, unlike the Closing handler.
            await _viewModel.DisconnectAsync();
        }

        // Exit application
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    private void ShowMainWindow()
    {
        // Returns without doing anything while the splash delay is still running or after a failed
        // start, because no main window exists yet.
        if (_mainWindow == null) return;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A tray-only start leaves the lifetime's main window unset, so it is assigned here on
            // the first show.
            desktop.MainWindow = _mainWindow;
        }
        _mainWindow.Show();
        // Restores a minimized window; Show alone would leave it minimized.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();

    }

    private void CreateTrayMenu()
    {
        try
        {
            // Get existing tray icon from XAML
            var trayIcons = TrayIcon.GetIcons(this);
            if (trayIcons != null && trayIcons.Count > 0)
            {
                // Only the first tray icon declared in the application's XAML gets the menu.
                _trayIcon = trayIcons[0];

                if (_trayIcon != null)
                {
                    // Create menu
                    var menu = new NativeMenu();

                    var showItem = new NativeMenuItem { Header = ResUI.TrayMenuOpenWindow };
                    showItem.Click += MenuShowWindow_Click;
                    menu.Add(showItem);

                    menu.Add(new NativeMenuItemSeparator());

                    var connectItem = new NativeMenuItem { Header = ResUI.Connect };
                    connectItem.Click += MenuConnect_Click;
                    menu.Add(connectItem);

                    var disconnectItem = new NativeMenuItem { Header = ResUI.Disconnect };
                    disconnectItem.Click += MenuDisconnect_Click;
                    menu.Add(disconnectItem);

                    menu.Add(new NativeMenuItemSeparator());

                    var exitItem = new NativeMenuItem { Header = ResUI.TrayMenuExit };
                    exitItem.Click += MenuExit_Click;
                    menu.Add(exitItem);

                    // Assigning a new menu replaces the old one, together with the old items and
                    // their Click handlers.
                    _trayIcon.Menu = menu;
                }
            }
        }
        catch
        {
            // If tray icon creation fails, continue without it
            // User can still use the app, just won't have tray minimize feature
        }
    }
}
