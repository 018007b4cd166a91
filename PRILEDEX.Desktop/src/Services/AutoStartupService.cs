/*
 * Turns launch-at-login on or off for the current user by writing or deleting one named value
 * under the per-user Windows Run registry key. It also reports whether that value exists. Registry
 * failures become a false result instead of an exception.
 */
using System.Runtime.Versioning;
using PRILEDEX.Shared.Interfaces;
using Microsoft.Win32;

namespace PRILEDEX.Desktop.Services;

/// <summary>
/// Windows平台下的开机自启动服务实现
/// </summary>
[SupportedOSPlatform("windows")]
public class AutoStartupService : IAutoStartupService
{
    private const string AppName = "PRILEDEX";
    private const string RunRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// 设置或取消开机自启动
    /// </summary>
    public bool SetAutoStartup(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, true);
            if (key == null)
            {
                return false;
            }

            if (enable)
            {
                // The path is wrapped in quotes so a path with spaces stays one argument. For
                // example, C:\Program Files\App\app.exe is stored as "C:\Program
                // Files\App\app.exe" --minimized.
                var exePath = GetAppPath();
                if (string.IsNullOrEmpty(exePath))
                {
                    return false;
                }
                // 添加--minimized参数让应用启动后直接最小化到托盘
                key.SetValue(AppName, $"\"{exePath}\" --minimized");
            }
            else
            {
                // 只删除我们的启动项，不影响其他应用
                key.DeleteValue(AppName, false);
            }

            // DeleteValue is called with throwOnMissingValue false, so disabling when no value
            // exists is not an error and still returns true.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 检查是否已设置开机自启动
    /// </summary>
    public bool IsAutoStartupEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, false);
            if (key == null)
            {
                return false;
            }

            var value = key.GetValue(AppName);
            // Only presence is checked. A value pointing at a moved or older executable still
            // counts as enabled.
            return value != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 获取应用程序路径
    /// </summary>
    private static string? GetAppPath()
    {
        try
        {
            return Environment.ProcessPath;
        }
        catch
        {
            return null;
        }
    }
}
