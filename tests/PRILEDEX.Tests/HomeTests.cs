/*
 * Drives the Home tab's commands through MainWindowViewModel against real local servers. Each test
 * runs inside TestEnv.RunOnUi, so it starts with no stored servers, subscriptions or settings. It
 * opens the window with TestEnv.OpenMainWindow and adds servers in one of two ways: a
 * LocalHttpServer subscription, or a vless link put on the clipboard and imported. It then checks
 * the status text, the server rows, the SQLite tables, or the GNOME proxy mode that gsettings
 * reports. The connection tests start a v2ray VLESS server so that the core has something real to
 * connect to.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PRILEDEX.Desktop.Services;
using PRILEDEX.Shared.Models;
using PRILEDEX.Shared.Resources;
using PRILEDEX.Shared.ViewModels;
using ServiceLib.Helper;
using ServiceLib.Models;

namespace PRILEDEX.Tests;

/// <summary>The Home tab's jobs through the main window's view model, against local servers.</summary>
public class HomeTests
{
    /// <summary>
    /// Puts the text on the clipboard through the desktop clipboard service and then runs the
    /// import command the way a user's paste would. TestEnv.Run awaits the command, so the status
    /// message is final when this returns.
    /// </summary>
    private static async Task Paste(string text, MainWindowViewModel viewModel)
    {
        await new ClipboardService().SetTextAsync(text);
        await TestEnv.Run(viewModel.ImportFromClipboardCommand);
    }

    /// <summary>
    /// Reads the system proxy mode that connecting and disconnecting write; gsettings prints it
    /// quoted, which is why the asserts compare against 'auto' and 'none'. Under TestEnv,
    /// GSETTINGS_BACKEND is keyfile and HOME is a temporary folder.
    /// </summary>
    private static string GsettingsProxyMode()
    {
        var process = Process.Start(new ProcessStartInfo("gsettings", "get org.gnome.system.proxy mode") { RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child process.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public Task Import_subscription_lists_vless_servers_with_short_names() => TestEnv.RunOnUi(async () =>
    {
        using var web = new LocalHttpServer();
        // The body is base64 of three lines: two vless links on ports 1001 and 1002, and one
        // trojan link. Only the two vless links should become servers, so the status expects 2
        // added, the VLESS-only notice and the rejected protocol's name. Importing does not
        // connect, so nothing has to listen on those ports.
        web.Set("/sub", TestEnv.Base64(
            TestEnv.VlessLink(Guid.NewGuid().ToString(), 1001, "SEOUL-01 (PLAN:PRIMETIER)"),
            TestEnv.VlessLink(Guid.NewGuid().ToString(), 1002, "TOKYO-01 [PLAN]"),
            "trojan://secret@127.0.0.1:1003#other"));
        var (window, viewModel) = await TestEnv.OpenMainWindow();
        // True at first because RunOnUi emptied the tables before this body ran.
        Assert.True(viewModel.HasNoServers);

        viewModel.SubscriptionLink = web.Url + "/sub";
        await TestEnv.Run(viewModel.ImportSubscriptionCommand);

        Assert.Equal($"{string.Format(ResUI.ServersAddedFormat, 2)} {ResUI.VlessOnlySupported} Trojan", viewModel.StatusMessage);
        // Display names drop the bracketed suffix: "SEOUL-01 (PLAN:PRIMETIER)" becomes "SEOUL-01"
        // and "TOKYO-01 [PLAN]" becomes "TOKYO-01". Order() is used because the import order is
        // not part of the check.
        Assert.Equal(new[] { "SEOUL-01", "TOKYO-01" }, viewModel.Servers.Select(s => s.DisplayName).Order());
        // Runs the pending dispatcher jobs so the visual tree holds the new rows before its
        // TextBlocks are read.
        Dispatcher.UIThread.RunJobs();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("SEOUL-01", texts);
        Assert.Contains("---", texts);

        // The same link again keeps one subscription and lists each server once.
        await TestEnv.Run(viewModel.ImportSubscriptionCommand);
        // A second import of the same link reports it as already registered, still lists 2 servers
        // and leaves exactly one SubItem row.
        Assert.StartsWith(ResUI.ServerAlreadyRegistered, viewModel.StatusMessage);
        Assert.Equal(2, viewModel.Servers.Count);
        Assert.Single(await SQLiteHelper.Instance.TableAsync<SubItem>().ToListAsync());
    });

    [Fact]
    public Task Import_subscription_reports_empty_bad_and_unreachable_links() => TestEnv.RunOnUi(async () =>
    {
        var (_, viewModel) = await TestEnv.OpenMainWindow();

        // The link is still empty here, which gives the prompt to enter one; the ftp scheme is
        // refused as an invalid link before any download.
        await TestEnv.Run(viewModel.ImportSubscriptionCommand);
        Assert.Equal(ResUI.PleaseEnterSubscriptionLink, viewModel.StatusMessage);

        viewModel.SubscriptionLink = "ftp://127.0.0.1/sub";
        await TestEnv.Run(viewModel.ImportSubscriptionCommand);
        Assert.Equal(ResUI.InvalidSubscriptionLink, viewModel.StatusMessage);

        // FreePort hands back a port it has just released, so nothing listens there and the
        // download fails. The status then contains a fixed failure text, and no server is added.
        viewModel.SubscriptionLink = $"http://127.0.0.1:{TestEnv.FreePort()}/sub";
        await TestEnv.Run(viewModel.ImportSubscriptionCommand);
        Assert.Contains("다운로드 실패", viewModel.StatusMessage);
        Assert.Empty(viewModel.Servers);
    });

    [Fact]
    public Task Clipboard_adds_one_vless_link_and_rejects_the_rest() => TestEnv.RunOnUi(async () =>
    {
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        // A random GUID keeps the link from matching any earlier test's server; port 1001 is never
        // contacted.
        var link = TestEnv.VlessLink(Guid.NewGuid().ToString(), 1001, "CLIP-01");

        await Paste(link, viewModel);
        Assert.Equal(string.Format(ResUI.ServersAddedFormat, 1), viewModel.StatusMessage);
        Assert.Equal("CLIP-01", Assert.Single(viewModel.Servers).DisplayName);

        await Paste(link, viewModel);
        Assert.Equal(ResUI.ServerAlreadyRegistered, viewModel.StatusMessage);
        await Paste("vless://no-host", viewModel);
        Assert.Equal(ResUI.InvalidVlessLink, viewModel.StatusMessage);
        await Paste("hello", viewModel);
        Assert.Equal(ResUI.UnsupportedLinkFormat, viewModel.StatusMessage);
        await Paste(" ", viewModel);
        Assert.Equal(ResUI.ClipboardEmpty, viewModel.StatusMessage);
        Assert.Single(viewModel.Servers);
    });

    [Fact]
    public Task Update_all_subscriptions_reports_none_complete_and_failed() => TestEnv.RunOnUi(async () =>
    {
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        // Before anything has been imported there is no subscription to update.
        await TestEnv.Run(viewModel.UpdateSubscriptionsCommand);
        Assert.Equal(ResUI.StatusNoSubscription, viewModel.StatusMessage);

        // Not in a using block because the test disposes the server partway through to make the
        // next update fail.
        var web = new LocalHttpServer();
        web.Set("/sub", TestEnv.VlessLink(Guid.NewGuid().ToString(), 1001, "OLD"));
        // A pasted http link is imported as a subscription.
        await Paste(web.Url + "/sub", viewModel);
        Assert.Equal("OLD", Assert.Single(viewModel.Servers).DisplayName);

        // Serving a new body at the same path makes the update replace OLD with NEW rather than
        // add NEW beside it.
        web.Set("/sub", TestEnv.VlessLink(Guid.NewGuid().ToString(), 1002, "NEW"));
        await TestEnv.Run(viewModel.UpdateSubscriptionsCommand);
        Assert.Equal(ResUI.StatusUpdateComplete, viewModel.StatusMessage);
        Assert.Equal("NEW", Assert.Single(viewModel.Servers).DisplayName);

        // Closing the listener makes the next download fail. The failed update reports
        // StatusUpdateFailed and keeps NEW, so a failed download does not clear the subscription's
        // servers.
        web.Dispose();
        await TestEnv.Run(viewModel.UpdateSubscriptionsCommand);
        Assert.StartsWith(ResUI.StatusUpdateFailed, viewModel.StatusMessage);
        Assert.Equal("NEW", Assert.Single(viewModel.Servers).DisplayName);
    });

    [Fact]
    public Task Ping_measures_reachable_servers_fails_closed_ports_and_cools_down() => TestEnv.RunOnUi(async () =>
    {
        // Port 0 lets the OS pick a port. The listener accepts the ping's TCP connection for OPEN
        // and is stopped only after the ping, while CLOSED points at a released port that refuses
        // connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        await Paste(TestEnv.VlessLink(Guid.NewGuid().ToString(), ((IPEndPoint)listener.LocalEndpoint).Port, "OPEN"), viewModel);
        await Paste(TestEnv.VlessLink(Guid.NewGuid().ToString(), TestEnv.FreePort(), "CLOSED"), viewModel);

        await TestEnv.Run(viewModel.PingAllServersCommand);
        listener.Stop();

        Assert.Equal(ResUI.StatusTestComplete, viewModel.StatusMessage);
        var open = viewModel.Servers.Single(s => s.DisplayName == "OPEN");
        var closed = viewModel.Servers.Single(s => s.DisplayName == "CLOSED");
        // A reachable server gets a positive delay shown in ms. The unreachable one shows a fixed
        // failure text, and neither row is left marked as testing.
        Assert.True(open.Delay > 0);
        Assert.EndsWith("ms", open.DelayText);
        Assert.Equal("실패", closed.DelayText);
        Assert.False(open.IsTesting || closed.IsTesting);

        // A second ping straight after the first is refused with the cooldown status instead of
        // testing again.
        await TestEnv.Run(viewModel.PingAllServersCommand);
        Assert.Equal(ResUI.StatusCooldown, viewModel.StatusMessage);
    });

    [Fact]
    public Task Connect_and_disconnect_from_the_row_and_the_toggle_set_the_system_proxy() => TestEnv.RunOnUi(async () =>
    {
        // Starts a real v2ray process listening for this Id on a free port, and kills it on
        // dispose.
        using var vlessServer = new V2rayVlessServer();
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        await Paste(TestEnv.VlessLink(vlessServer.Id, vlessServer.Port, "LOCAL-01 (PLAN)"), viewModel);
        var row = Assert.Single(viewModel.Servers);

        // Nothing is selected yet, so the toggle only asks for a server to be chosen.
        await TestEnv.Run(viewModel.ToggleConnectionCommand);
        Assert.Equal(ResUI.SelectServerFirst, viewModel.StatusMessage);

        // Connecting from the row marks it connected and selected, shows the short name "LOCAL-01"
        // as the recent server and stores its IndexId as LastConnectedServerId. It also switches
        // the system proxy on, which gsettings reports as 'auto'.
        await TestEnv.Run(viewModel.ConnectCommand, row);
        Assert.True(viewModel.IsConnected && row.IsConnected && row.IsSelected);
        Assert.Equal(ResUI.Connected, viewModel.ConnectionStatusText);
        Assert.Equal(ResUI.RecentServerPrefix + "LOCAL-01", viewModel.RecentServerText);
        Assert.Equal(row.IndexId, AppSettings.Load().LastConnectedServerId);
        Assert.Equal(ResUI.SystemProxyEnabled, viewModel.StatusMessage);
        Assert.Equal("'auto'", GsettingsProxyMode());

        // While connected, the toggle disconnects and puts the proxy mode back to 'none'.
        await TestEnv.Run(viewModel.ToggleConnectionCommand);
        Assert.False(viewModel.IsConnected || row.IsConnected);
        Assert.Equal(ResUI.NotConnected, viewModel.ConnectionStatusText);
        Assert.Equal("'none'", GsettingsProxyMode());

        // The toggle connects the selected server; the row's button on the connected row disconnects.
        await TestEnv.Run(viewModel.ToggleConnectionCommand);
        Assert.True(viewModel.IsConnected);
        await TestEnv.Run(viewModel.ConnectCommand, row);
        Assert.False(viewModel.IsConnected);
    });

    [Fact]
    public Task Switching_server_asks_first_and_no_keeps_the_connection() => TestEnv.RunOnUi(async () =>
    {
        using var vlessServer = new V2rayVlessServer();
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        await Paste(TestEnv.VlessLink(vlessServer.Id, vlessServer.Port, "A"), viewModel);
        // B has the same Id but a released port; the test only checks that switching asks first
        // and that answering no keeps A.
        await Paste(TestEnv.VlessLink(vlessServer.Id, TestEnv.FreePort(), "B"), viewModel);
        var a = viewModel.Servers.Single(s => s.DisplayName == "A");
        var b = viewModel.Servers.Single(s => s.DisplayName == "B");
        var asked = new List<string>();
        // The handler records each confirmation message and answers false, which the view model
        // takes as "no".
        viewModel.OnConfirmDisconnectRequested += message =>
        {
            asked.Add(message);
            return Task.FromResult(false);
        };

        await TestEnv.Run(viewModel.ConnectCommand, a);
        await TestEnv.Run(viewModel.ConnectCommand, b);

        // Exactly one confirmation was asked, with the switch text, and A stays the connected row.
        Assert.Equal(new[] { ResUI.SwitchServerConfirm }, asked);
        Assert.True(a.IsConnected);
        Assert.False(b.IsConnected);
    });

    [Fact]
    public Task Auto_connect_at_start_connects_the_last_server() => TestEnv.RunOnUi(async () =>
    {
        using var vlessServer = new V2rayVlessServer();
        var (_, first) = await TestEnv.OpenMainWindow();
        await Paste(TestEnv.VlessLink(vlessServer.Id, vlessServer.Port, "LAST"), first);
        // Connecting stores this server as the last one; it is then disconnected, and AutoConnect
        // is set to true, which the setter persists.
        await TestEnv.Run(first.ConnectCommand, first.Servers.Single());
        await first.DisconnectAsync();
        first.AutoConnect = true;

        // A new window builds a new view model, which on start connects the stored last server.
        // WaitUntil polls every 50 ms for up to 15 s because the connect is not awaited by
        // OpenMainWindow.
        var (_, second) = await TestEnv.OpenMainWindow();
        await TestEnv.WaitUntil(() => second.IsConnected);
        Assert.True(second.Servers.Single().IsConnected);
        await second.DisconnectAsync();
    });

    [Fact]
    public Task Remove_disconnects_the_connected_row_and_delete_all_empties_everything() => TestEnv.RunOnUi(async () =>
    {
        using var vlessServer = new V2rayVlessServer();
        using var web = new LocalHttpServer();
        web.Set("/sub", TestEnv.VlessLink(Guid.NewGuid().ToString(), 1001, "SUB"));
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        await Paste(TestEnv.VlessLink(vlessServer.Id, vlessServer.Port, "GONE"), viewModel);
        await Paste(web.Url + "/sub", viewModel);
        var gone = viewModel.Servers.Single(s => s.DisplayName == "GONE");
        await TestEnv.Run(viewModel.ConnectCommand, gone);

        // Removing the connected row disconnects first, then deletes it, leaving only the
        // subscription's server.
        await TestEnv.Run(viewModel.RemoveServerCommand, gone);
        Assert.False(viewModel.IsConnected);
        Assert.Equal(ResUI.StatusServerDeleted, viewModel.StatusMessage);
        Assert.Equal("SUB", Assert.Single(viewModel.Servers).DisplayName);

        // Deleting all clears the list and both the ProfileItem and SubItem tables, including the
        // subscription that SUB came from.
        await TestEnv.Run(viewModel.DeleteAllServersCommand);
        Assert.Equal(ResUI.StatusAllServersDeleted, viewModel.StatusMessage);
        Assert.True(viewModel.HasNoServers);
        Assert.Empty(await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync());
        Assert.Empty(await SQLiteHelper.Instance.TableAsync<SubItem>().ToListAsync());
    });
}
