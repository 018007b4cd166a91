/*
 * Shows a splash window at full opacity that, when asked, fades itself out over about half a
 * second by repeatedly setting its opacity on the UI thread, then closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PRILEDEX.Desktop.Views;

/// <summary>
/// 스플래시 창 - 앱 시작 시 표시
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        Opacity = 1.0;
    }

    /// <summary>
    /// Fade-out 애니메이션으로 창 닫기
    /// </summary>
    public async Task FadeOutAndClose()
    {
        var duration = TimeSpan.FromMilliseconds(500);
        var startOpacity = Opacity;
        var endOpacity = 0.0;

        var startTime = DateTime.Now;
        while (DateTime.Now - startTime < duration)
        {
            // Elapsed fraction of the 500 ms; at 250 ms it is 0.5, giving opacity 0.5 from a start
            // of 1.0.
            var progress = (DateTime.Now - startTime).TotalMilliseconds / duration.TotalMilliseconds;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Opacity = startOpacity + (endOpacity - startOpacity) * progress;
            });

            await Task.Delay(16); // ~60 FPS
        }

        // The loop exits before progress reaches 1, so this sets exactly zero before closing.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Opacity = endOpacity;
        });

        Close();
    }
}
