/*
 * Avalonia window that creates its own UpdateViewModel, binds it as the data context, and closes
 * when its close button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PRILEDEX.Desktop.Helpers;
using PRILEDEX.Shared.ViewModels;

namespace PRILEDEX.Desktop.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateViewModel _viewModel;

    public UpdateWindow()
    {
        InitializeComponent();
        _viewModel = new UpdateViewModel();
        // Set after InitializeComponent, so the loaded controls exist to take the bindings.
        DataContext = _viewModel;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
