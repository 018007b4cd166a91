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
        // The session's App started with --minimized: its main window exists but is not shown.
        var trayWindow = Assert.IsType<MainWindow>(TestEnv.StartWindow);
        Assert.False(trayWindow.IsVisible);
        Assert.IsType<MainWindowViewModel>(trayWindow.DataContext);

        var (window, viewModel) = await TestEnv.OpenMainWindow();
        Assert.True(window.IsVisible);
        Assert.NotNull(window.FindControl<Grid>("HeaderGrid"));
        Assert.IsType<Button>(window.FindControl<TextBlock>("LogoIcon")!.Parent!.Parent);
        var tabs = window.GetVisualDescendants().OfType<Carousel>().Single();
        viewModel.CurrentTab = 1;
        Assert.Equal(1, tabs.SelectedIndex);
        viewModel.CurrentTab = 2;
        Assert.Equal(2, tabs.SelectedIndex);
    });
}
