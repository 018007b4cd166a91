/*
 * Shows an about window in English. The constructor saves the shared resource culture and switches
 * it to "en" before loading the markup, so that bound strings and the title resolve in English.
 * OnClosed puts the saved culture back. Two pointer handlers open web pages through the operating
 * system and ignore any launch error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PRILEDEX.Shared.Resources;

namespace PRILEDEX.Desktop.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Holds the culture that was active before the window switched it, so OnClosed can restore it.
    /// </summary>
    private CultureInfo _originalCulture;

    public ResUI ResUI => ResUI.Instance;
    public AboutWindow()
    {
        _originalCulture = ResUI.Culture;
        // This must run before Load so that bindings and Title read English strings.
        ResUI.Culture = CultureInfo.GetCultureInfo("en");
        AvaloniaXamlLoader.Load(this);
        DataContext = this;
        Title = ResUI.AppInfoDetails;
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_originalCulture != null)
        {
            ResUI.Culture = _originalCulture;
        }
        base.OnClosed(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void V2rayNLink_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // Setting UseShellExecute to true lets the system open the address with its default
            // handler instead of running it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://upstream.example/project",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Ignore any exceptions
        }
    }

    private void SourceCodeLink_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://source.example/project",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Ignore any exceptions
        }
    }
}
