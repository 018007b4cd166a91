// Stand-in for the outside ServiceLib library: sets and clears the OS proxy. On Linux it works
// through gsettings (org.gnome.system.proxy); on other systems it is a plain stand-in that changes
// nothing and answers false.
using System.Diagnostics;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models;

namespace ServiceLib.Handler;

public static class SysProxyHandler
{
    /// <summary>
    /// Applies config.SysProxyType, or clears the proxy when forceDisable is set; returns whether
    /// it worked.
    /// </summary>
    public static async Task<bool> UpdateSysProxy(Config config, bool forceDisable)
    {
        var type = forceDisable ? ESysProxyType.ForcedClear : config.SysProxyType;
        if (type == ESysProxyType.Unchanged)
        {
            return true;
        }
        // Any system other than Linux returns false here and changes nothing, unlike ServiceLib's
        // handler, which also sets the system proxy on Windows.
        if (!OperatingSystem.IsLinux())
        {
            return false;
        }

        const string schema = "org.gnome.system.proxy";
        var httpPort = (config.LocalPort + 1).ToString();
        var calls = new List<string[]>();
        switch (type)
        {
            case ESysProxyType.ForcedClear:
                calls.Add([schema, "mode", "none"]);
                break;
            case ESysProxyType.ForcedChange:
                foreach (var scheme in new[] { "http", "https" })
                {
                    calls.Add([$"{schema}.{scheme}", "host", "127.0.0.1"]);
                    calls.Add([$"{schema}.{scheme}", "port", httpPort]);
                }
                calls.Add([$"{schema}.socks", "host", "127.0.0.1"]);
                calls.Add([$"{schema}.socks", "port", config.LocalPort.ToString()]);
                calls.Add([schema, "mode", "manual"]);
                break;
            case ESysProxyType.Pac:
                var pacPath = Utils.GetConfigPath("pac.txt");
                await File.WriteAllTextAsync(pacPath,
                    "function FindProxyForURL(url, host) {\n" +
                    "  if (isPlainHostName(host) || host === \"localhost\") return \"DIRECT\";\n" +
                    $"  return \"PROXY 127.0.0.1:{httpPort}; SOCKS5 127.0.0.1:{config.LocalPort}; DIRECT\";\n" +
                    "}\n");
                calls.Add([schema, "autoconfig-url", new Uri(pacPath).AbsoluteUri]);
                calls.Add([schema, "mode", "auto"]);
                break;
        }

        foreach (var args in calls)
        {
            if (!await RunGsettings(args))
            {
                return false;
            }
        }
        return true;
    }

    private static async Task<bool> RunGsettings(string[] args)
    {
        var psi = new ProcessStartInfo("gsettings") { UseShellExecute = false };
        psi.ArgumentList.Add("set");
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        try
        {
            using var process = Process.Start(psi)!;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
