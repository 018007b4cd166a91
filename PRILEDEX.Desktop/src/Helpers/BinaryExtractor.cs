/*
 * Copies the executables and data files embedded as manifest resources into a bin folder on disk,
 * at most once per process. ExtractBinaries chooses the folder through GetBinPath and skips all
 * work when IsBinariesExtracted finds the four key files. Otherwise it hands every resource to
 * ExtractIndividualFiles. A static flag guarded by a lock records success, so later calls return
 * at once. Any failure is swallowed and leaves the flag unset, so a later call tries again.
 */
using System.Reflection;
using ServiceLib.Common;

namespace PRILEDEX.Desktop.Helpers;

/// <summary>
/// 二进制文件提取器 - 从嵌入的资源中提取所有必需的二进制文件
/// </summary>
public static class BinaryExtractor
{
    private static bool _isExtracted = false;
    private static readonly object _lockObject = new object();

    /// <summary>
    /// 提取所有二进制文件到 bin 目录
    /// </summary>
    public static void ExtractBinaries()
    {
        // This fast path skips the lock. The second check inside the lock stops two threads that
        // both passed here from extracting twice.
        if (_isExtracted)
        {
            return;
        }

        lock (_lockObject)
        {
            if (_isExtracted)
            {
                return;
            }

            try
            {
                var binPath = GetBinPath();
                
                // 如果目录已存在且关键文件存在，则跳过
                if (Directory.Exists(binPath) && IsBinariesExtracted(binPath))
                {
                    _isExtracted = true;
                    return;
                }

                // 确保目录存在
                if (!Directory.Exists(binPath))
                {
                    Directory.CreateDirectory(binPath);
                }

                // 从嵌入资源中提取文件
                var assembly = Assembly.GetExecutingAssembly();
                ExtractIndividualFiles(binPath, assembly);

                // The flag is set only after every resource was handled. If extraction throws part
                // way, the flag stays false and the files already written are kept.
                _isExtracted = true;
            }
            catch (Exception)
            {
                // 忽略提取错误
            }
        }
    }

    /// <summary>
    /// 提取单独的嵌入文件
    /// </summary>
    private static void ExtractIndividualFiles(string binPath, Assembly assembly)
    {
        var resourceNames = assembly.GetManifestResourceNames();
        
        // 尝试多种资源名称前缀
        string[] prefixes = new[] 
        { 
            "PRILEDEX.Resources.bin.",
            "PRILEDEX.Desktop.Resources.bin.",
            "Resources.bin."
        };
        
        foreach (var resourceName in resourceNames)
        {
            string? relativePath = null;
            
            // 找到匹配的前缀
            foreach (var prefix in prefixes)
            {
                // Prefixes are tried in array order and the first match wins. A resource matching
                // none of them is skipped.
                if (resourceName.StartsWith(prefix))
                {
                    relativePath = resourceName.Substring(prefix.Length);
                    break;
                }
            }
            
            if (relativePath == null)
            {
                continue;
            }

            // 将资源路径的 '/' 替换为系统路径分隔符
            relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

            // For example, resource "PRILEDEX.Resources.bin.geoip.dat" gives relative path
            // "geoip.dat" and target bin/geoip.dat. Only a '/' in the remaining name produces a
            // subfolder.
            var targetPath = Path.Combine(binPath, relativePath);
            var targetDir = Path.GetDirectoryName(targetPath);
            
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                continue;
            }

            // 检查目标文件是否存在且大小相同
            if (File.Exists(targetPath))
            {
                var fileInfo = new FileInfo(targetPath);
                // A file of equal length counts as already current and is left alone, since
                // content is not compared. A size mismatch leads File.Create to truncate and fully
                // rewrite it.
                if (fileInfo.Length == stream.Length)
                {
                    continue;
                }
            }

            using (var fileStream = File.Create(targetPath))
            {
                stream.CopyTo(fileStream);
            }

            // 将 .exe 文件属性设置为 Normal
            try
            {
                if (targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    File.SetAttributes(targetPath, FileAttributes.Normal);
                }
            }
            catch
            {
                // 忽略设置属性失败的错误
            }
        }
    }

    /// <summary>
    /// 获取 bin 目录路径
    /// 优先使用可执行文件所在目录下已包含核心文件的 bin 文件夹，否则使用启动路径下的 bin 文件夹
    /// </summary>
    private static string GetBinPath()
    {
        // 获取可执行文件所在目录
        var exePath = Utils.GetExePath();
        if (!string.IsNullOrEmpty(exePath))
        {
            var exeDir = Path.GetDirectoryName(exePath);
            if (!string.IsNullOrEmpty(exeDir))
            {
                // The folder next to the executable is used only if it already holds
                // sing_box/sing-box.exe. Otherwise the startup path's bin is used, even if that
                // folder does not exist yet.
                var binPath = Path.Combine(exeDir, "bin");
                // 确保此 bin 目录存在且包含核心文件
                if (Directory.Exists(binPath) && File.Exists(Path.Combine(binPath, "sing_box", "sing-box.exe")))
                {
                    return binPath;
                }
            }
        }
        
        // 如果上面的方法失败，使用 ServiceLib 的启动路径
        return Path.Combine(Utils.StartupPath(), "bin");
    }

    /// <summary>
    /// 检查二进制文件是否已经提取
    /// 验证关键核心文件是否存在
    /// </summary>
    private static bool IsBinariesExtracted(string binPath)
    {
        // 检查关键文件是否存在
        string[] requiredFiles = new[]
        {
            Path.Combine(binPath, "xray", "xray.exe"),
            Path.Combine(binPath, "sing_box", "sing-box.exe"),
            Path.Combine(binPath, "geoip.dat"),
            Path.Combine(binPath, "geosite.dat")
        };

        // All four files must exist. The first missing one returns false, and ExtractBinaries then
        // runs a full extraction.
        foreach (var file in requiredFiles)
        {
            if (!File.Exists(file))
            {
                return false;
            }
        }

        return true;
    }
}
