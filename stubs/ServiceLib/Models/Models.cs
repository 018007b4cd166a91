// Stand-in for the outside ServiceLib library: the models that PRILEDEX uses, written from its callers.
using ServiceLib.Enums;
using SQLite;

namespace ServiceLib.Models;

/// <summary>One server, stored as a table row.</summary>
public class ProfileItem
{
    [PrimaryKey]
    public string IndexId { get; set; } = Guid.NewGuid().ToString();
    public EConfigType ConfigType { get; set; } = EConfigType.VLESS;
    public string? Remarks { get; set; }
    public string? Address { get; set; }
    public int Port { get; set; }
    /// <summary>The user id of the link.</summary>
    public string? Id { get; set; }
    /// <summary>The link's encryption parameter.</summary>
    public string? Security { get; set; }
    public string? Flow { get; set; }
    public string? Network { get; set; }
    /// <summary>tls, reality or empty.</summary>
    public string? StreamSecurity { get; set; }
    public string? Sni { get; set; }
    public string? Path { get; set; }
    public string? RequestHost { get; set; }
    /// <summary>Id of the subscription the server came from; empty when added by hand.</summary>
    public string? Subid { get; set; }
}

/// <summary>One subscription, stored as a table row.</summary>
public class SubItem
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public string? Remarks { get; set; }
    public string Url { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

public class CheckUpdateItem
{
    public bool CheckPreReleaseUpdate { get; set; }
}

/// <summary>The settings that the core, the system proxy and the update check read.</summary>
public class Config
{
    public CheckUpdateItem CheckUpdateItem { get; set; } = new();
    /// <summary>SOCKS inbound port; the HTTP inbound listens on the next port.</summary>
    public int LocalPort { get; set; } = 10808;
    public ESysProxyType SysProxyType { get; set; } = ESysProxyType.ForcedChange;
    public bool EnableTun { get; set; }
    public ERuleMode RuleMode { get; set; } = ERuleMode.Global;
    /// <summary>Base URL of the release server that the update check asks.</summary>
    public string ReleaseServerUrl { get; set; } = string.Empty;
}
