/*
 * Reads and writes clipboard text through the main window's top-level clipboard, running each
 * access on the Avalonia UI thread. It also tests whether the clipboard text looks like a
 * subscription link. Failures at every layer are caught. With no desktop lifetime, no main window
 * or a clipboard error, reads yield null, writes do nothing and the link check yields false.
 */
using Avalonia.Input.Platform;
using PRILEDEX.Shared.Interfaces;

namespace PRILEDEX.Desktop.Services;

/// <summary>
/// 桌面端剪贴板服务实现
/// </summary>
public class ClipboardService : IClipboardService
{
    /// <summary>
    /// 获取剪贴板文本
    /// </summary>
    public async Task<string?> GetTextAsync()
    {
        try
        {
            // InvokeAsync runs the lambda on the UI thread and awaits the inner task, so callers
            // on any thread get the text itself. The outer catch covers dispatcher failures and
            // the inner one covers clipboard failures.
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    var clipboard = GetClipboard();
                    if (clipboard == null)
                        return null;

                    return await clipboard.TryGetTextAsync();
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 设置剪贴板文本
    /// </summary>
    public async Task SetTextAsync(string? text)
    {
        try
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    var clipboard = GetClipboard();
                    if (clipboard != null)
                    {
                        await clipboard.SetTextAsync(text);
                    }
                }
                catch (Exception)
                {
                    // 忽略剪贴板设置失败的错误
                }
            });
        }
        catch (Exception)
        {
            // 忽略剪贴板访问失败的错误
        }
    }

    /// <summary>
    /// 检查剪贴板是否包含订阅链接
    /// </summary>
    public async Task<bool> HasSubscriptionLinkAsync()
    {
        try
        {
            var text = await GetTextAsync();
            return IsSubscriptionLink(text);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 检查文本是否为订阅链接
    /// </summary>
    private static bool IsSubscriptionLink(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        text = text.Trim();
        
        // 支持 vless:// 协议
        if (text.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            return true;

        // 支持 http:// 或 https:// 开头的订阅链接
        if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// 获取剪贴板接口
    /// </summary>
    private static Avalonia.Input.Platform.IClipboard? GetClipboard()
    {
        try
        {
            // Only a classic desktop lifetime with a main window yields a clipboard. Other
            // lifetimes, or a call made before the window exists, give null.
            if (Avalonia.Application.Current?.ApplicationLifetime is 
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = desktop.MainWindow;
                if (mainWindow != null)
                {
                    return Avalonia.Controls.TopLevel.GetTopLevel(mainWindow)?.Clipboard;
                }
            }
        }
        catch (Exception)
        {
            // 忽略获取剪贴板接口失败的错误
        }
        return null;
    }
}
