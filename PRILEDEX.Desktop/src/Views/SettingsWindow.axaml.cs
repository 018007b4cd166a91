/*
 * Avalonia window that loads its XAML layout and closes itself when the close button handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PRILEDEX.Desktop.Views;

/// <summary>
/// 설정 윈도우 코드 비하인드
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // Loads the markup so its declared controls exist before the window is used.
        InitializeComponent();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
