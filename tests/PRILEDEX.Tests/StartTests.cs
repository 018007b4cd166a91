/*
 * Checks the start with --minimized and the window's tab switching. No main window exists after
 * set-up, the tray icon's first menu item opens a MainWindow bound to a MainWindowViewModel, and
 * setting CurrentTab moves the Carousel to that index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using PRILEDEX.Desktop.Views;
using PRILEDEX.Shared.ViewModels;

namespace PRILEDEX.Tests;

public class StartTests
{
    [Fact]
    public Task Start_minimized_keeps_the_window_in_the_tray_and_the_window_switches_tabs() => TestEnv.RunOnUi(async () =>
    {
        // The session's App started with --minimized: no window is shown until the tray's
        // "open window" item shows the main window with its view model.
        Assert.Null(TestEnv.MainWindowAtStart);
        var openItem = (NativeMenuItem)TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items[0];
        ((INativeMenuItemExporterEventsImplBridge)openItem).RaiseClicked();
        var trayWindow = Assert.IsType<MainWindow>(TestApp.Lifetime.MainWindow);
        Assert.True(trayWindow.IsVisible);
        Assert.IsType<MainWindowViewModel>(trayWindow.DataContext);
        // Hidden so that the window opened next by OpenMainWindow is the one under test.
        trayWindow.Hide();

        var (window, viewModel) = await TestEnv.OpenMainWindow();
        Assert.True(window.IsVisible);
        Assert.NotNull(window.FindControl<Grid>("HeaderGrid"));
        // The logo text's grandparent must be a Button, so the logo sits inside a clickable
        // button.
        Assert.IsType<Button>(window.FindControl<TextBlock>("LogoIcon")!.Parent!.Parent);
        var tabs = window.GetVisualDescendants().OfType<Carousel>().Single();
        viewModel.CurrentTab = 1;
        Assert.Equal(1, tabs.SelectedIndex);
        viewModel.CurrentTab = 2;
        Assert.Equal(2, tabs.SelectedIndex);
    });
}
