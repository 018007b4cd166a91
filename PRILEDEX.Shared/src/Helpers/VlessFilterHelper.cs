using System.Collections.Generic;
using System.Linq;
using ServiceLib.Enums;
using ServiceLib.Models;

namespace PRILEDEX.Shared.Helpers;

/// <summary>
/// VLESS 서버 필터링 헬퍼
/// </summary>
public static class VlessFilterHelper
{
    /// <summary>
    /// VLESS 서버만 필터링
    /// </summary>
    public static List<ProfileItem> FilterVlessOnly(List<ProfileItem> servers)
    {
        // A null or empty input returns a new empty list, never null. The same rule holds for each
        // method in this class.
        if (servers == null || servers.Count == 0)
        {
            return new List<ProfileItem>();
        }

        // The result is a new list. The input list is not modified.
        return servers.Where(server => server.ConfigType == EConfigType.VLESS).ToList();
    }

    /// <summary>
    /// 서버가 VLESS인지 확인
    /// </summary>
    public static bool IsVless(ProfileItem? server)
    {
        return server != null && server.ConfigType == EConfigType.VLESS;
    }

    /// <summary>
    /// VLESS 서버 개수 반환
    /// </summary>
    public static int CountVlessServers(List<ProfileItem> servers)
    {
        if (servers == null || servers.Count == 0)
        {
            return 0;
        }

        return servers.Count(server => server.ConfigType == EConfigType.VLESS);
    }

    /// <summary>
    /// 비VLESS 서버 필터링 (제거 대상)
    /// </summary>
    public static List<ProfileItem> FilterNonVless(List<ProfileItem> servers)
    {
        if (servers == null || servers.Count == 0)
        {
            return new List<ProfileItem>();
        }

        return servers.Where(server => server.ConfigType != EConfigType.VLESS).ToList();
    }

    /// <summary>
    /// 비VLESS 서버의 프로토콜 타입 목록 반환 (중복 제거)
    /// </summary>
    public static List<EConfigType> GetNonVlessProtocols(List<ProfileItem> servers)
    {
        if (servers == null || servers.Count == 0)
        {
            return new List<EConfigType>();
        }

        // Distinct keeps the order in which each type first appears in servers.
        return servers
            .Where(server => server.ConfigType != EConfigType.VLESS)
            .Select(server => server.ConfigType)
            .Distinct()
            .ToList();
    }
}
