/*
 * Tests the Settings tab through the main window's view model. Setting a property applies it at
 * once: the language changes ResUI.Culture and the shown texts, the routing mode goes into
 * ServiceLib's Config, and the values are stored in AppSettings. A second window's view model then
 * reads them back. The file also checks the tun permission check, a refused auto-start, reset to
 * the defaults, and the reconnect after a routing change while connected. RunOnUi deletes the
 * settings file and restores the core defaults before each body.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PRILEDEX.Shared.Models;
using PRILEDEX.Shared.Resources;
using ServiceLib.Common;
using ServiceLib.Enums;

namespace PRILEDEX.Tests;

/// <summary>The Settings tab's jobs through the main window's view model; HOME is the run's own.</summary>
public class SettingsTests
{
    /// <summary>
    /// Reads the core's config.json, which each connect writes; the routing test reads the first
    /// outbound's tag from it.
    /// </summary>
    private static string CoreConfig() => File.ReadAllText(Utils.GetBinConfigPath("config.json"));

    [Fact]
    public Task Settings_are_saved_and_read_back_and_the_language_changes_the_texts() => TestEnv.RunOnUi(async () =>
    {
        var (window, viewModel) = await TestEnv.OpenMainWindow();
        var restartAsked = 0;
        // Counts the restart prompts and answers false; the texts must still switch without a
        // restart.
        viewModel.OnLanguageRestartRequested += () =>
        {
            restartAsked++;
            return Task.FromResult(false);
        };

        // Index 2 gives the "en" culture, as the next asserts show; the reset test shows index 0
        // gives "ko".
        viewModel.LanguageIndex = 2;
        viewModel.AutoConnect = true;
        viewModel.Mode = (int)ERuleMode.Rule;
        viewModel.AutoSetSystemProxy = false;

        Assert.Equal(1, restartAsked);
        Assert.Equal("en", ResUI.Culture.Name);
        Dispatcher.UIThread.RunJobs();
        // After RunJobs, some button's content reads the English "Settings", so the bound texts
        // followed the culture.
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => b.Content as string == "Settings");
        Assert.Equal(ERuleMode.Rule, TestEnv.Config.RuleMode);

        var (_, reopened) = await TestEnv.OpenMainWindow();
        // A fresh view model reads the stored values back; Mode comes back as 0, the value written
        // above as (int)ERuleMode.Rule.
        Assert.Equal((2, true, 0, false), (reopened.LanguageIndex, reopened.AutoConnect, reopened.Mode, reopened.AutoSetSystemProxy));
        Assert.Equal(ERuleMode.Rule, AppSettings.Load().RoutingMode);
    });

    [Fact]
    public Task Tun_needs_administrator_rights() => TestEnv.RunOnUi(async () =>
    {
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        viewModel.EnableTun = true;
        // The outcome depends on how the test process runs. A privileged process keeps tun on.
        // Otherwise the change is refused with a status message and undone in the view model, in
        // Config and in the stored settings.
        if (Environment.IsPrivilegedProcess)
        {
            Assert.True(viewModel.EnableTun && TestEnv.Config.EnableTun);
        }
        else
        {
            Assert.Equal(ResUI.AdminPrivilegesRequiredForTun, viewModel.StatusMessage);
            Assert.False(viewModel.EnableTun || TestEnv.Config.EnableTun || AppSettings.Load().EnableTun);
        }
    });

    [Fact]
    public Task Auto_start_refused_puts_the_checkbox_back() => TestEnv.RunOnUi(async () =>
    {
        var (window, viewModel) = await TestEnv.OpenMainWindow();
        // Tab 1 is the Settings tab; RunJobs builds it so its auto-start CheckBox can be found by
        // its text.
        viewModel.CurrentTab = 1;
        Dispatcher.UIThread.RunJobs();
        var checkBox = window.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content as string == ResUI.AutoStartup);

        // The registry-based service answers false on this system.
        checkBox.IsChecked = true;
        Dispatcher.UIThread.RunJobs();

        // The refusal unchecks the box and the property, and the status starts with the error
        // prefix.
        Assert.False(checkBox.IsChecked);
        Assert.False(viewModel.RunOnWindowsStart);
        Assert.StartsWith(ResUI.ErrorPrefix, viewModel.StatusMessage);
    });

    [Fact]
    public Task Reset_restores_the_defaults() => TestEnv.RunOnUi(async () =>
    {
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        viewModel.LanguageIndex = 1;
        viewModel.Mode = (int)ERuleMode.Direct;
        viewModel.AutoConnect = true;
        viewModel.AutoSetSystemProxy = false;

        // Reset puts back language index 0 ("ko"), the default routing index, AutoConnect false
        // and AutoSetSystemProxy true, and also pushes the default routing mode into Config and
        // the stored settings.
        await TestEnv.Run(viewModel.ResetSettingsCommand);

        var defaults = new AppSettings();
        Assert.Equal(ResUI.StatusSettingsReset, viewModel.StatusMessage);
        Assert.Equal((0, defaults.RoutingModeIndex, false, true), (viewModel.LanguageIndex, viewModel.Mode, viewModel.AutoConnect, viewModel.AutoSetSystemProxy));
        Assert.Equal("ko", ResUI.Culture.Name);
        Assert.Equal(defaults.RoutingMode, TestEnv.Config.RuleMode);
        Assert.Equal(defaults.RoutingMode, AppSettings.Load().RoutingMode);
    });

    [Fact]
    public Task Routing_change_while_connected_reconnects_with_the_new_mode() => TestEnv.RunOnUi(async () =>
    {
        using var vlessServer = new V2rayVlessServer();
        var (_, viewModel) = await TestEnv.OpenMainWindow();
        viewModel.AutoSetSystemProxy = false;
        await new PRILEDEX.Desktop.Services.ClipboardService().SetTextAsync(TestEnv.VlessLink(vlessServer.Id, vlessServer.Port, "R"));
        await TestEnv.Run(viewModel.ImportFromClipboardCommand);
        await TestEnv.Run(viewModel.ConnectCommand, viewModel.Servers.Single());
        // In the default routing mode, the first outbound of the written config is tagged "proxy".
        Assert.Equal("proxy", (string)JsonNode.Parse(CoreConfig())!["outbounds"]![0]!["tag"]!);

        // Changing the mode while connected rewrites config.json with "direct" as the first
        // outbound and reconnects. The setter does not await this, so both results are polled with
        // WaitUntil.
        viewModel.Mode = (int)ERuleMode.Direct;

        await TestEnv.WaitUntil(() => (string)JsonNode.Parse(CoreConfig())!["outbounds"]![0]!["tag"]! == "direct");
        await TestEnv.WaitUntil(() => viewModel.IsConnected);
    });
}
