using System.Net;
using System.Text.Json.Nodes;
using PRILEDEX.Shared.Services;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models;

namespace PRILEDEX.Tests;

/// <summary>Shared's services over the ServiceLib stand-in, against local servers.</summary>
public class ServiceTests
{
    [Fact]
    public Task Subscription_imports_its_vless_servers_and_update_replaces_them() => TestEnv.RunOnUi(async () =>
    {
        using var web = new LocalHttpServer();
        // The base64 body holds two vless links and one vmess link. The first vless link carries
        // every query parameter the service maps, so that one server can check them all; the vmess
        // link must be skipped.
        web.Set("/sub", TestEnv.Base64(
            "vless://11111111-1111-1111-1111-111111111111@127.0.0.1:1001?encryption=none&flow=xtls-rprx-vision&type=ws&security=tls&sni=a.test&path=%2Fws&host=h.test#SEOUL-01%20(PLAN)",
            "vless://22222222-2222-2222-2222-222222222222@127.0.0.1:1002?type=tcp#TOKYO-01",
            "vmess://" + TestEnv.Base64("{\"ps\":\"other\",\"add\":\"127.0.0.1\",\"port\":\"1003\",\"id\":\"x\"}")));
        var service = new SubscriptionService(TestEnv.Config);

        Assert.True(await service.AddOrUpdateSubscriptionAsync(web.Url + "/sub"));
        // Sorted by port because the service's order is not asserted.
        var servers = (await service.GetVlessServersAsync()).OrderBy(s => s.Port).ToList();
        Assert.Equal(2, servers.Count);
        var first = servers[0];
        // The fragment is percent-decoded in full into Remarks, "SEOUL-01 (PLAN)", keeping the
        // suffix that the view model's display name drops.
        Assert.Equal(("127.0.0.1", 1001, "11111111-1111-1111-1111-111111111111", "SEOUL-01 (PLAN)"), (first.Address, first.Port, first.Id, first.Remarks));
        // Query mapping: encryption goes to Security, flow to Flow, type to Network, security to
        // StreamSecurity, sni to Sni, path (decoded from %2F to /) to Path, and host to
        // RequestHost.
        Assert.Equal(("none", "xtls-rprx-vision", "ws", "tls", "a.test", "/ws", "h.test"),
            (first.Security, first.Flow, first.Network, first.StreamSecurity, first.Sni, first.Path, first.RequestHost));

        // Plain text works as well as base64, and an update replaces the subscription's servers:
        // one listed again keeps its IndexId, one no longer listed is gone.
        web.Set("/sub", TestEnv.VlessLink(servers[1].Id!, 1002, "TOKYO-01") + "\n" + TestEnv.VlessLink(Guid.NewGuid().ToString(), 1004, "NEW"));
        Assert.True(await service.UpdateAllSubscriptionsAsync());
        var updated = (await service.GetVlessServersAsync()).OrderBy(s => s.Port).ToList();
        Assert.Equal([1002, 1004], updated.Select(s => s.Port));
        // TOKYO-01 is served again with the same id, so after sorting it is updated[0] and keeps
        // its original IndexId.
        Assert.Equal(servers[1].IndexId, updated[0].IndexId);
    });

    [Fact]
    public Task Subscription_download_failure_and_removal() => TestEnv.RunOnUi(async () =>
    {
        var service = new SubscriptionService(TestEnv.Config);
        var errors = new List<string>();
        service.ErrorOccurred += (_, message) => errors.Add(message);

        // A download from a released port fails; the add returns false and raises ErrorOccurred
        // once.
        Assert.False(await service.AddOrUpdateSubscriptionAsync($"http://127.0.0.1:{TestEnv.FreePort()}/sub"));
        Assert.Single(errors);
        Assert.Empty(await service.GetVlessServersAsync());
        // The update retries the stored subscription and fails again, raising a second error.
        Assert.False(await service.UpdateAllSubscriptionsAsync());
        Assert.Equal(2, errors.Count);

        // The failed add still stored the subscription, which is why exactly one is found and can
        // be removed by its Id; an unknown id gives false.
        var stored = Assert.Single(await service.GetSubscriptionsAsync());
        Assert.False(await service.RemoveSubscriptionAsync("unknown"));
        Assert.True(await service.RemoveSubscriptionAsync(stored.Id));
        Assert.Empty(await service.GetSubscriptionsAsync());
    });

    [Fact]
    public Task Connect_runs_the_core_so_requests_reach_a_local_server_through_vless() => TestEnv.RunOnUi(async () =>
    {
        using var vlessServer = new V2rayVlessServer();
        using var web = new LocalHttpServer();
        web.Set("/hello", "hello through vless");
        // The profile is built by hand with no subscription; Security "none" and Network "tcp"
        // match the test server's inbound.
        var profile = new ProfileItem { ConfigType = EConfigType.VLESS, Remarks = "local", Address = "127.0.0.1", Port = vlessServer.Port, Id = vlessServer.Id, Security = "none", Network = "tcp" };
        var vpn = new VpnConnectionService(TestEnv.Config);

        Assert.True(await vpn.ConnectAsync(profile));
        // ConnectAsync writes the core's config.json. Its first outbound's first vnext entry must
        // carry the server's address, port and user id.
        var config = JsonNode.Parse(File.ReadAllText(Utils.GetBinConfigPath("config.json")))!;
        var vnext = config["outbounds"]![0]!["settings"]!["vnext"]![0]!;
        Assert.Equal(("127.0.0.1", vlessServer.Port, vlessServer.Id), ((string)vnext["address"]!, (int)vnext["port"]!, (string)vnext["users"]![0]!["id"]!));

        // Config.LocalPort was set to a free port in TestEnv, so this SOCKS5 proxy is the core's
        // inbound; the request goes through the core and the v2ray server to the local web server.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{TestEnv.Config.LocalPort}") });
        Assert.Equal("hello through vless", await http.GetStringAsync(web.Url + "/hello"));

        Assert.True(await vpn.DisconnectAsync());
        Assert.False(vpn.IsConnected);
        // The same request fails once the core's port is closed, so it went through the core.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(web.Url + "/hello"));

        // A server whose id the core refuses fails to connect, though config.json is left from the connection before.
        profile.Id = "not-a-uuid";
        Assert.False(await vpn.ConnectAsync(profile));
        Assert.False(vpn.IsConnected);
    });
}
