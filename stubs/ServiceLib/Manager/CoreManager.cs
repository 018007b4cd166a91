// Stand-in for the outside ServiceLib library: writes the proxy core's config for a profile and
// runs the core on it. The core is a binary found under the program's bin/ folder, else v2ray on
// PATH; both read the JSON config written here.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models;

namespace ServiceLib.Manager;

public class CoreManager
{
    private static readonly Lazy<CoreManager> _instance = new(() => new CoreManager());
    public static CoreManager Instance => _instance.Value;

    private static readonly string[] _binCandidates = ["xray/xray", "xray", "v2ray/v2ray", "v2ray"];
    private static readonly string[] _privateRanges =
        ["127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "::1/128", "fc00::/7", "fe80::/10"];

    private Config? _config;
    private Func<bool, string, Task>? _updateFunc;
    private Process? _process;

    public async Task Init(Config config, Func<bool, string, Task> updateFunc)
    {
        _config = config;
        _updateFunc = updateFunc;
        await Task.CompletedTask;
    }

    /// <summary>Writes config.json for the profile and starts the core on it.</summary>
    public async Task LoadCore(ProfileItem? profile)
    {
        if (profile == null || _config == null)
        {
            return;
        }
        await CoreStop();

        var configPath = Utils.GetBinConfigPath("config.json");
        await File.WriteAllTextAsync(configPath, BuildConfig(profile, _config).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        // Only an Xray or v2ray binary is looked for, unlike ServiceLib, which chooses the core
        // per profile type and can also run sing-box or mihomo.
        var core = FindCore();
        if (core == null)
        {
            await Report(false, "코어 파일을 찾을 수 없습니다 (bin/ 또는 PATH의 v2ray).");
            return;
        }

        var psi = new ProcessStartInfo(core) { UseShellExecute = false };
        psi.ArgumentList.Add("-config");
        psi.ArgumentList.Add(configPath);
        _process = Process.Start(psi);
        if (_process == null)
        {
            return;
        }

        // Waits until the local inbound accepts connections, or the core has exited.
        for (var i = 0; i < 50 && !_process.HasExited; i++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", _config.LocalPort);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }
        if (_process.HasExited)
        {
            await Report(false, $"코어가 종료되었습니다 (코드 {_process.ExitCode}).");
        }
    }

    /// <summary>Stops the core that LoadCore started.</summary>
    public async Task CoreStop()
    {
        if (_process == null)
        {
            return;
        }
        if (!_process.HasExited)
        {
            _process.Kill(true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        _process = null;
    }

    private static string? FindCore()
    {
        foreach (var candidate in _binCandidates)
        {
            var path = Utils.GetBinPath(candidate);
            if (File.Exists(path))
            {
                return path;
            }
        }
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "v2ray"))
            .FirstOrDefault(File.Exists);
    }

    private async Task Report(bool success, string message)
    {
        if (_updateFunc != null)
        {
            await _updateFunc(success, message);
        }
    }

    private static JsonObject BuildConfig(ProfileItem profile, Config config)
    {
        var inbounds = new JsonArray
        {
            new JsonObject { ["tag"] = "socks", ["listen"] = "127.0.0.1", ["port"] = config.LocalPort, ["protocol"] = "socks", ["settings"] = new JsonObject { ["udp"] = true } },
            new JsonObject { ["tag"] = "http", ["listen"] = "127.0.0.1", ["port"] = config.LocalPort + 1, ["protocol"] = "http" },
        };
        if (config.EnableTun)
        {
            inbounds.Add(new JsonObject { ["tag"] = "tun", ["protocol"] = "tun", ["settings"] = new JsonObject { ["name"] = "priledex0", ["mtu"] = 1500 } });
        }

        var stream = new JsonObject { ["network"] = profile.Network ?? "tcp", ["security"] = profile.StreamSecurity ?? "none" };
        if (!string.IsNullOrEmpty(profile.Sni))
        {
            stream["tlsSettings"] = new JsonObject { ["serverName"] = profile.Sni };
        }
        if (profile.Network == "ws")
        {
            stream["wsSettings"] = new JsonObject { ["path"] = profile.Path ?? "/", ["headers"] = new JsonObject { ["Host"] = profile.RequestHost ?? string.Empty } };
        }

        var user = new JsonObject { ["id"] = profile.Id, ["encryption"] = profile.Security ?? "none" };
        if (!string.IsNullOrEmpty(profile.Flow))
        {
            user["flow"] = profile.Flow;
        }
        // Every profile gets a VLESS outbound here whatever its ConfigType, unlike ServiceLib's
        // config builder, which writes the outbound for each protocol it supports.
        var proxy = new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = "vless",
            ["settings"] = new JsonObject { ["vnext"] = new JsonArray { new JsonObject { ["address"] = profile.Address, ["port"] = profile.Port, ["users"] = new JsonArray { user } } } },
            ["streamSettings"] = stream,
        };

        // The first outbound is the default: Global and Rule send through the proxy, Direct not at all.
        var direct = new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" };
        var outbounds = config.RuleMode == ERuleMode.Direct ? new JsonArray { direct, proxy } : new JsonArray { proxy, direct };
        var rules = new JsonArray();
        if (config.RuleMode == ERuleMode.Rule)
        {
            rules.Add(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray(_privateRanges.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()), ["outboundTag"] = "direct" });
            rules.Add(new JsonObject { ["type"] = "field", ["domain"] = new JsonArray { "localhost" }, ["outboundTag"] = "direct" });
        }

        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = rules },
        };
    }
}
