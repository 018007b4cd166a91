// Stand-in for the outside ServiceLib library: the enums that PRILEDEX uses, written from its callers.
namespace ServiceLib.Enums;

/// <summary>Protocol of a server, taken from its link's scheme.</summary>
public enum EConfigType
{
    VMess = 1,
    Custom = 2,
    Shadowsocks = 3,
    SOCKS = 4,
    VLESS = 5,
    Trojan = 6,
    Hysteria2 = 7,
    TUIC = 8,
    WireGuard = 9,
    HTTP = 10
}

/// <summary>How the OS proxy is set when connecting.</summary>
public enum ESysProxyType
{
    ForcedClear = 0,
    ForcedChange = 1,
    Unchanged = 2,
    Pac = 3
}

/// <summary>The value is the routing drop-down's index.</summary>
public enum ERuleMode
{
    Rule = 0,
    Global = 1,
    Direct = 2
}

public enum ECoreType
{
    v2rayN = 0,
    Xray = 1,
    mihomo = 2,
    sing_box = 3
}
