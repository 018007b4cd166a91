// Stand-in for the outside ServiceLib library: the link parser and the batch-add call, written from
// PRILEDEX's callers.
using System.Text;
using System.Text.Json;
using ServiceLib.Enums;
using ServiceLib.Helper;
using ServiceLib.Models;

namespace ServiceLib.Handler;

public static class ConfigHandler
{
    private static readonly Dictionary<string, EConfigType> _schemes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["vless"] = EConfigType.VLESS,
        ["vmess"] = EConfigType.VMess,
        ["ss"] = EConfigType.Shadowsocks,
        ["socks"] = EConfigType.SOCKS,
        ["trojan"] = EConfigType.Trojan,
        ["hysteria2"] = EConfigType.Hysteria2,
        ["hy2"] = EConfigType.Hysteria2,
        ["tuic"] = EConfigType.TUIC,
        ["wireguard"] = EConfigType.WireGuard,
    };

    /// <summary>
    /// Adds the servers of the links in strData (base64 or plain text, one link a line) that are
    /// not stored yet, and returns how many were added.
    /// </summary>
    public static async Task<int> AddBatchServers(Config config, string strData, string subid)
    {
        var stored = await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync();
        var added = 0;
        foreach (var profile in ParseLinks(strData))
        {
            if (stored.Any(x => IsSameServer(x, profile)))
            {
                continue;
            }
            profile.Subid = subid;
            await SQLiteHelper.Instance.InsertAsync(profile);
            stored.Add(profile);
            added++;
        }
        return added;
    }

    /// <summary>Whether two profiles are the same server: same type, address, port and user id.</summary>
    internal static bool IsSameServer(ProfileItem a, ProfileItem b) =>
        a.ConfigType == b.ConfigType && a.Address == b.Address && a.Port == b.Port && a.Id == b.Id;

    /// <summary>Decodes a subscription body and parses every link in it that can be read.</summary>
    public static List<ProfileItem> ParseLinks(string strData)
    {
        var text = DecodeBase64(strData) ?? strData;
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ResolveLink)
            .OfType<ProfileItem>()
            .ToList();
    }

    /// <summary>Parses one link; null when its scheme is unknown or it is malformed.</summary>
    public static ProfileItem? ResolveLink(string link)
    {
        var schemeEnd = link.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0 || !_schemes.TryGetValue(link[..schemeEnd], out var type))
        {
            return null;
        }
        if (type == EConfigType.VMess && DecodeBase64(link[(schemeEnd + 3)..]) is { } json)
        {
            return ResolveVmessJson(json);
        }
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host) || uri.Port <= 0)
        {
            return null;
        }
        var profile = new ProfileItem
        {
            ConfigType = type,
            Address = uri.Host.Trim('[', ']'),
            Port = uri.Port,
            Id = Uri.UnescapeDataString(uri.UserInfo),
            Remarks = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
        };
        if (type != EConfigType.VLESS)
        {
            return profile;
        }
        if (string.IsNullOrEmpty(profile.Id))
        {
            return null;
        }
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => p[0])
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? string.Empty));
        profile.Security = query.GetValueOrDefault("encryption", "none");
        profile.Flow = query.GetValueOrDefault("flow");
        profile.Network = query.GetValueOrDefault("type", "tcp");
        profile.StreamSecurity = query.GetValueOrDefault("security");
        profile.Sni = query.GetValueOrDefault("sni");
        profile.Path = query.GetValueOrDefault("path");
        profile.RequestHost = query.GetValueOrDefault("host");
        return profile;
    }

    private static ProfileItem? ResolveVmessJson(string json)
    {
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            string Read(string name) => root.TryGetProperty(name, out var v) ? v.ToString() : string.Empty;
            return new ProfileItem
            {
                ConfigType = EConfigType.VMess,
                Remarks = Read("ps"),
                Address = Read("add"),
                Port = int.TryParse(Read("port"), out var port) ? port : 0,
                Id = Read("id"),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Decodes base64 (plain or URL-safe, padding optional); null when text is not base64.</summary>
    private static string? DecodeBase64(string text)
    {
        var data = text.Trim().Replace('-', '+').Replace('_', '/').Replace("\r", "").Replace("\n", "");
        data = data.PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
