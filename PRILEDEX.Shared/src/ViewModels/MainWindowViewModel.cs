/*
 * Holds the state behind the main window and runs its jobs. Commands call private async methods
 * that go through SubscriptionService, ConfigHandler or SQLiteHelper and then rebuild Servers with
 * LoadServersAsync, carrying the selected and connected rows across by IndexId. Connection state
 * flows the other way: VpnConnectionService raises ConnectionStatusChanged, which sets
 * IsConnecting, IsConnected and each row's IsConnected. Setting properties write into _settings,
 * save it, and copy the core-relevant values into ServiceLib's Config through ApplySettings. The
 * constructor starts InitializeAsync without awaiting it, and the three events let the view show
 * the update window and the confirmation dialogs.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Data.Converters;
using PRILEDEX.Shared.Helpers;
using PRILEDEX.Shared.Interfaces;
using PRILEDEX.Shared.Models;
using PRILEDEX.Shared.Resources;
using PRILEDEX.Shared.Services;
using ReactiveUI;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models;

namespace PRILEDEX.Shared.ViewModels;

/// <summary>
/// View model of the main window: the server list and its jobs on the Home tab, and the settings
/// on the Settings tab, each saved to AppSettings as soon as it changes.
/// </summary>
public class MainWindowViewModel : ReactiveObject
{
    /// <summary>Language codes in the order of the language drop-down.</summary>
    private static readonly string[] _languages = { "ko", "zh", "en" };
    /// <summary>
    /// PingAllServersAsync refuses a new run that starts within 5 s of the last one. _lastPing
    /// starts at MinValue, so the first run always passes.
    /// </summary>
    private static readonly TimeSpan _pingCooldown = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Each TCP connect is cancelled after 3000 ms, and a cancelled connect is recorded as -2.
    /// </summary>
    private const int PingTimeoutMs = 3000;

    private readonly IClipboardService _clipboardService;
    /// <summary>
    /// This stays null until SetAutoStartupService is called. While it is null, RunOnWindowsStart
    /// refuses every change and ResetSettings uses false.
    /// </summary>
    private IAutoStartupService? _autoStartupService;
    private readonly Config _config;
    private readonly SubscriptionService _subscriptionService;
    private readonly VpnConnectionService _vpnService;
    /// <summary>
    /// Not readonly, because ResetSettings replaces the whole object.
    /// </summary>
    private AppSettings _settings;
    private DateTime _lastPing = DateTime.MinValue;
    /// <summary>
    /// Only the subscription service's ErrorOccurred handler sets this. Import and update clear it
    /// before calling the service and check it afterwards to tell whether an error was reported
    /// during that run.
    /// </summary>
    private string? _lastError;

    private int _currentTab;
    private string _statusMessage = string.Empty;
    private bool _isConnected;
    private bool _isConnecting;
    private string _subscriptionLink = string.Empty;
    private ServerDisplayItem? _selectedServer;
    /// <summary>
    /// A new instance replaces this one on every culture change, so bindings that go through ResUI
    /// read their texts again.
    /// </summary>
    private ResUI _resUI = ResUI.Instance;

    /// <summary>Label of a row's connect button: Disconnect for the connected row, else Connect.</summary>
    public static FuncValueConverter<bool, string> ConnectionTextConverter { get; } =
        new(isConnected => isConnected ? ResUI.Disconnect : ResUI.Connect);

    public event Action? OnUpdateWindowRequested;
    /// <summary>
    /// With no handler attached, switching servers goes ahead without asking.
    /// </summary>
    public event Func<string, Task<bool>>? OnConfirmDisconnectRequested;
    /// <summary>
    /// With no handler attached, a language change never restarts the program.
    /// </summary>
    public event Func<Task<bool>>? OnLanguageRestartRequested;

    public MainWindowViewModel(IClipboardService clipboardService)
    {
        _clipboardService = clipboardService;
        // Program calls AppManager.Instance.InitConfig before the app starts, so Config is
        // expected to be loaded by the time this constructor runs.
        _config = AppManager.Instance.Config ?? throw new InvalidOperationException("Config is null");
        _settings = AppSettings.Load(out var loadError);
        // Runs before the services are created, so the culture and the saved TUN, routing and
        // proxy values are in place before anything reads them.
        ApplySettings();

        _subscriptionService = new SubscriptionService(_config);
        // A subscription error is shown in the status line and also kept in _lastError for the
        // import and update methods to check.
        _subscriptionService.ErrorOccurred += (_, message) => StatusMessage = _lastError = message;
        _vpnService = new VpnConnectionService(_config);
        _vpnService.ConnectionStatusChanged += OnConnectionStatusChanged;
        _vpnService.ErrorOccurred += (_, message) => StatusMessage = string.Format(ResUI.ConnectionFailedFormat, message);

        // Texts bound through ResUI are read again in the new language: a new instance makes the
        // bindings take it as a change.
        ResUI.CultureChanged += (_, _) =>
        {
            _resUI = new ResUI();
            this.RaisePropertyChanged(nameof(ResUI));
            this.RaisePropertyChanged(nameof(ConnectionStatusText));
            this.RaisePropertyChanged(nameof(RecentServerText));
        };
        // HasNoServers is computed on each read, so it has to be re-raised on every change to the
        // collection.
        Servers.CollectionChanged += (_, _) => this.RaisePropertyChanged(nameof(HasNoServers));

        // The lambda reads SubscriptionLink when the command runs, not when it is created.
        ImportSubscriptionCommand = ReactiveCommand.CreateFromTask(() => ImportSubscriptionAsync(SubscriptionLink));
        ImportFromClipboardCommand = ReactiveCommand.CreateFromTask(ImportFromClipboardAsync);
        UpdateSubscriptionsCommand = ReactiveCommand.CreateFromTask(UpdateSubscriptionsAsync);
        PingAllServersCommand = ReactiveCommand.CreateFromTask(PingAllServersAsync);
        ToggleConnectionCommand = ReactiveCommand.CreateFromTask(ToggleConnectionAsync);
        // Both commands take the row's item, which the server row template passes as the command
        // parameter.
        ConnectCommand = ReactiveCommand.CreateFromTask<ServerDisplayItem?>(ConnectServerAsync);
        RemoveServerCommand = ReactiveCommand.CreateFromTask<ServerDisplayItem?>(RemoveServerAsync);
        DeleteAllServersCommand = ReactiveCommand.CreateFromTask(DeleteAllServersAsync);
        CheckUpdateCommand = ReactiveCommand.Create(() => OnUpdateWindowRequested?.Invoke());
        ResetSettingsCommand = ReactiveCommand.Create(ResetSettings);

        if (loadError != null)
        {
            // A settings load error stays in the status line: InitializeAsync is told not to
            // replace it with the Ready text.
            StatusMessage = ResUI.ErrorPrefix + loadError;
        }
        // The task is discarded, so the constructor returns before the server list has loaded.
        _ = InitializeAsync(loadError == null);
    }

    #region Properties

    public ResUI ResUI => _resUI;

    /// <summary>0 Home, 1 Settings, 2 MyPage.</summary>
    public int CurrentTab
    {
        get => _currentTab;
        set => this.RaiseAndSetIfChanged(ref _currentTab, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // ConnectionStatusText is derived from both flags, so each setter raises it along with
            // its own change.
            this.RaiseAndSetIfChanged(ref _isConnected, value);
            this.RaisePropertyChanged(nameof(ConnectionStatusText));
        }
    }

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isConnecting, value);
            this.RaisePropertyChanged(nameof(ConnectionStatusText));
        }
    }

    /// <summary>
    /// Connecting is checked first. For example, IsConnecting true with IsConnected false shows
    /// Connecting.
    /// </summary>
    public string ConnectionStatusText =>
        IsConnecting ? ResUI.Connecting : IsConnected ? ResUI.Connected : ResUI.NotConnected;

    /// <summary>
    /// Empty until a connection has succeeded and saved a server name.
    /// </summary>
    public string RecentServerText => string.IsNullOrEmpty(_settings.LastConnectedServerName)
        ? string.Empty
        : ResUI.RecentServerPrefix + _settings.LastConnectedServerName;

    /// <summary>The Home tab's subscription link field.</summary>
    public string SubscriptionLink
    {
        get => _subscriptionLink;
        set => this.RaiseAndSetIfChanged(ref _subscriptionLink, value);
    }

    public ObservableCollection<ServerDisplayItem> Servers { get; } = new();

    public bool HasNoServers => Servers.Count == 0;

    public ServerDisplayItem? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // Each row's IsSelected is kept equal to whether it is the new value, so setting null
            // clears the highlight on every row.
            this.RaiseAndSetIfChanged(ref _selectedServer, value);
            foreach (var server in Servers)
            {
                server.IsSelected = server == value;
            }
        }
    }

    #endregion Properties

    #region Settings

    /// <summary>Index in the language drop-down: ko, zh, en.</summary>
    public int LanguageIndex
    {
        // A language code that is not in the list gives -1 from IndexOf, which Math.Max turns into
        // 0. For example, "en" gives 2 and an unknown code gives 0.
        get => Math.Max(0, Array.IndexOf(_languages, _settings.Language));
        set
        {
            // An index out of range, or the language already in use, is ignored, so choosing the
            // current language again does not ask for a restart.
            if (value < 0 || value >= _languages.Length || _languages[value] == _settings.Language)
            {
                return;
            }
            _settings.Language = _languages[value];
            SaveSettings();
            ApplySettings();
            this.RaisePropertyChanged();
            // The settings are saved and applied before the restart prompt, whose task is not
            // awaited.
            _ = RequestRestartAsync();
        }
    }

    public bool EnableTun
    {
        get => _settings.EnableTun;
        set
        {
            if (value == _settings.EnableTun)
            {
                return;
            }
            // Only turning TUN on needs an elevated process; turning it off is always allowed.
            // When the request is refused, the stored value stays false.
            if (value && !Environment.IsPrivilegedProcess)
            {
                StatusMessage = ResUI.AdminPrivilegesRequiredForTun;
                PutControlBack(stored => _settings.EnableTun = stored, false);
                return;
            }
            _settings.EnableTun = value;
            CoreSettingChanged();
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// There is no equality check here, so every set saves the settings.
    /// </summary>
    public bool AutoSetSystemProxy
    {
        get => _settings.SystemProxyAuto;
        set
        {
            _settings.SystemProxyAuto = value;
            SaveSettings();
            this.RaisePropertyChanged();
        }
    }

    /// <summary>Routing drop-down index, which is ERuleMode's value.</summary>
    public int Mode
    {
        get => _settings.RoutingModeIndex;
        set
        {
            // Values outside ERuleMode are ignored. Both the index and the enum are stored, so the
            // two always agree.
            if (value == _settings.RoutingModeIndex || !Enum.IsDefined(typeof(ERuleMode), value))
            {
                return;
            }
            _settings.RoutingModeIndex = value;
            _settings.RoutingMode = (ERuleMode)value;
            CoreSettingChanged();
            this.RaisePropertyChanged();
        }
    }

    public bool AutoConnect
    {
        get => _settings.AutoConnect;
        set
        {
            _settings.AutoConnect = value;
            SaveSettings();
            this.RaisePropertyChanged();
        }
    }

    public bool RunOnWindowsStart
    {
        get => _settings.AutoStartup;
        set
        {
            if (value == _settings.AutoStartup)
            {
                return;
            }
            // The check fails both when no service has been set (null) and when the call returns
            // false. The control is then put back to !value, which is the stored value because
            // value differs from it.
            if (_autoStartupService?.SetAutoStartup(value) != true)
            {
                StatusMessage = ResUI.ErrorPrefix + ResUI.AutoStartup;
                PutControlBack(stored => _settings.AutoStartup = stored, !value);
                return;
            }
            _settings.AutoStartup = value;
            SaveSettings();
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Puts a refused change's control back to the stored value. A binding ignores a change raised
    /// while it writes, and only passes on a value that differs from the last one it read, so the
    /// control is shown the refused value and then the stored one, once that write is over.
    /// </summary>
    private void PutControlBack(Action<bool> setStored, bool stored, [CallerMemberName] string? propertyName = null)
    {
        // Scheduled on the main thread scheduler, so it runs after the current binding write has
        // finished. For a refused EnableTun, the stored value is set to true and raised, then set
        // back to false and raised, so the toggle is seen to change and return to off.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            setStored(!stored);
            this.RaisePropertyChanged(propertyName);
            setStored(stored);
            this.RaisePropertyChanged(propertyName);
        });
    }

    public void SetAutoStartupService(IAutoStartupService autoStartupService)
    {
        _autoStartupService = autoStartupService;
        // The setting takes the OS's actual auto-start state rather than the saved one, without
        // saving it.
        _settings.AutoStartup = autoStartupService.IsAutoStartupEnabled();
        this.RaisePropertyChanged(nameof(RunOnWindowsStart));
    }

    #endregion Settings

    #region Commands

    public ICommand ImportSubscriptionCommand { get; }
    public ICommand ImportFromClipboardCommand { get; }
    public ICommand UpdateSubscriptionsCommand { get; }
    public ICommand PingAllServersCommand { get; }
    public ICommand ToggleConnectionCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand RemoveServerCommand { get; }
    public ICommand DeleteAllServersCommand { get; }
    public ICommand CheckUpdateCommand { get; }
    public ICommand ResetSettingsCommand { get; }

    #endregion Commands

    /// <summary>Loads the server list, then connects to the last server when AutoConnect is on.</summary>
    private async Task InitializeAsync(bool showReady)
    {
        await LoadServersAsync();
        if (showReady)
        {
            StatusMessage = ResUI.StatusReady;
        }
        // The last server is looked up among the servers just loaded; if it is no longer there,
        // auto-connect does nothing.
        var last = Servers.FirstOrDefault(s => s.IndexId == _settings.LastConnectedServerId);
        if (_settings.AutoConnect && last != null)
        {
            await ConnectServerAsync(last);
        }
    }

    private async Task LoadServersAsync()
    {
        try
        {
            var profiles = await _subscriptionService.GetVlessServersAsync();
            // The selected and connected ids are read before Clear, because the rows are rebuilt
            // as new objects and can only be matched to the old ones by IndexId.
            var selectedId = SelectedServer?.IndexId;
            var connectedId = IsConnected ? _vpnService.CurrentProfile?.IndexId : null;
            Servers.Clear();
            foreach (var profile in profiles)
            {
                Servers.Add(new ServerDisplayItem(profile) { IsConnected = profile.IndexId == connectedId });
            }
            // If the selected server is no longer in the list, SelectedServer becomes null.
            SelectedServer = Servers.FirstOrDefault(s => s.IndexId == selectedId);
        }
        catch (Exception ex)
        {
            // If reading the profiles fails, the exception is caught before Clear and the current
            // rows stay.
            StatusMessage = $"{ResUI.ServerListLoadError}: {ex.Message}";
        }
    }

    private async Task ImportSubscriptionAsync(string? link)
    {
        link = link?.Trim();
        if (string.IsNullOrEmpty(link))
        {
            StatusMessage = ResUI.PleaseEnterSubscriptionLink;
            return;
        }
        // Only absolute http and https URLs are accepted.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            StatusMessage = ResUI.InvalidSubscriptionLink;
            return;
        }

        StatusMessage = ResUI.FetchingSubscription;
        _lastError = null;
        // The count and the known flag are taken before adding. For example, 3 servers before and
        // 5 after gives "2 added"; 3 after with a known URL gives "already registered"; 3 after
        // with a new URL gives "no VLESS server found".
        var before = (await _subscriptionService.GetVlessServersAsync()).Count;
        var known = (await _subscriptionService.GetSubscriptionsAsync()).Any(s => s.Url == link);
        var success = await _subscriptionService.AddOrUpdateSubscriptionAsync(link);
        var nonVless = await RemoveNonVlessAsync();
        await LoadServersAsync();
        // After a failed add or a reported error, the status line keeps whatever the service's
        // error handler wrote.
        if (!success || _lastError != null)
        {
            return;
        }

        var added = Servers.Count - before;
        StatusMessage = added > 0 ? string.Format(ResUI.ServersAddedFormat, added) : known ? ResUI.ServerAlreadyRegistered : ResUI.VlessServerNotFound;
        if (nonVless.Count > 0)
        {
            // The protocols of the removed servers are appended, so the user learns why some
            // servers from the link are missing.
            StatusMessage += $" {ResUI.VlessOnlySupported} {string.Join(", ", nonVless)}";
        }
    }

    /// <summary>
    /// Deletes the stored servers of other protocols, which the list does not show, and returns
    /// their protocols.
    /// </summary>
    private static async Task<System.Collections.Generic.List<EConfigType>> RemoveNonVlessAsync()
    {
        // The protocols are read from the same list loaded before the deletions, so they describe
        // what was just removed.
        var profiles = await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync();
        foreach (var profile in VlessFilterHelper.FilterNonVless(profiles))
        {
            await SQLiteHelper.Instance.DeleteAsync(profile);
        }
        return VlessFilterHelper.GetNonVlessProtocols(profiles);
    }

    private async Task ImportFromClipboardAsync()
    {
        StatusMessage = ResUI.FetchingFromClipboard;
        var text = (await _clipboardService.GetTextAsync())?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            StatusMessage = ResUI.ClipboardEmpty;
            return;
        }
        if (!await _clipboardService.HasSubscriptionLinkAsync())
        {
            StatusMessage = ResUI.UnsupportedLinkFormat;
            return;
        }
        if (!text.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
        {
            SubscriptionLink = text;
            await ImportSubscriptionAsync(text);
            return;
        }

        StatusMessage = ResUI.AddingServer;
        // The property pattern also fails when ResolveLink returns null, so an unreadable link is
        // reported the same way as a link of another protocol.
        if (ConfigHandler.ResolveLink(text) is not { ConfigType: EConfigType.VLESS })
        {
            StatusMessage = ResUI.InvalidVlessLink;
            return;
        }
        var added = await ConfigHandler.AddBatchServers(_config, text, string.Empty);
        // A count of 0 is reported as already registered.
        StatusMessage = added > 0 ? string.Format(ResUI.ServersAddedFormat, added) : ResUI.ServerAlreadyRegistered;
        await LoadServersAsync();
    }

    private async Task UpdateSubscriptionsAsync()
    {
        if ((await _subscriptionService.GetSubscriptionsAsync()).Count == 0)
        {
            StatusMessage = ResUI.StatusNoSubscription;
            return;
        }
        StatusMessage = ResUI.StatusUpdating;
        _lastError = null;
        var success = await _subscriptionService.UpdateAllSubscriptionsAsync();
        await RemoveNonVlessAsync();
        await LoadServersAsync();
        // On failure the message ends with the last reported error, if there was one.
        StatusMessage = success && _lastError == null
            ? ResUI.StatusUpdateComplete
            : $"{ResUI.StatusUpdateFailed} {_lastError}";
    }

    private async Task PingAllServersAsync()
    {
        // The cooldown is measured from the start of the last run, in UTC. For example, after a
        // run that started at t, a click at t+3 s is refused and a click at t+6 s runs.
        if (DateTime.UtcNow - _lastPing < _pingCooldown)
        {
            StatusMessage = ResUI.StatusCooldown;
            return;
        }
        _lastPing = DateTime.UtcNow;
        StatusMessage = ResUI.StatusTestingServers;
        // ToList takes a snapshot, so a change to Servers during the run cannot break the
        // enumeration; all servers are pinged at once.
        await Task.WhenAll(Servers.ToList().Select(PingServerAsync));
        StatusMessage = ResUI.StatusTestComplete;
    }

    /// <summary>Delay is the time of a TCP connect in ms; -2 on failure or time-out.</summary>
    private static async Task PingServerAsync(ServerDisplayItem server)
    {
        server.IsTesting = true;
        // Delay 0 marks the row as still being measured.
        server.Delay = 0;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(PingTimeoutMs);
            // The time includes resolving the host name. An ArgumentException, such as one caused
            // by an unusable address or port, is counted as a failure too.
            await client.ConnectAsync(server.Address, server.Profile.Port, timeout.Token);
            // 0 means "measuring", so a connect under 1 ms shows as 1 ms.
            server.Delay = Math.Max(1, (int)stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            server.Delay = -2;
        }
        finally
        {
            server.IsTesting = false;
        }
    }

    private async Task ToggleConnectionAsync()
    {
        if (IsConnected)
        {
            await DisconnectAsync();
            return;
        }
        if (SelectedServer == null)
        {
            StatusMessage = ResUI.SelectServerFirst;
            return;
        }
        await ConnectServerAsync(SelectedServer);
    }

    /// <summary>Connects the server, or disconnects it when it is the connected one.</summary>
    private async Task ConnectServerAsync(ServerDisplayItem? server)
    {
        if (server == null)
        {
            return;
        }
        if (IsConnected)
        {
            // Clicking the connected server disconnects it. For any other server the user is asked
            // first, and declining keeps the current connection.
            if (_vpnService.CurrentProfile?.IndexId == server.IndexId)
            {
                await DisconnectAsync();
                return;
            }
            if (OnConfirmDisconnectRequested != null && !await OnConfirmDisconnectRequested(ResUI.SwitchServerConfirm))
            {
                return;
            }
            await DisconnectAsync();
        }

        // The row is selected before the attempt, so it stays highlighted even when the connect
        // fails.
        SelectedServer = server;
        // On failure the last server is not saved; the error reaches the status line through the
        // service's ErrorOccurred handler.
        if (!await _vpnService.ConnectAsync(server.Profile))
        {
            return;
        }
        _settings.LastConnectedServerId = server.IndexId;
        _settings.LastConnectedServerName = server.DisplayName;
        SaveSettings();
        this.RaisePropertyChanged(nameof(RecentServerText));
        // The OS proxy is set only when automatic system proxy is on.
        if (_settings.SystemProxyAuto)
        {
            await UpdateSystemProxyAsync(false);
        }
    }

    /// <summary>Disconnects, and clears the OS proxy when the program sets it.</summary>
    public async Task DisconnectAsync()
    {
        // The proxy is cleared only when the disconnect reports success.
        if (await _vpnService.DisconnectAsync() && _settings.SystemProxyAuto)
        {
            await UpdateSystemProxyAsync(true);
        }
    }

    private async Task UpdateSystemProxyAsync(bool clear)
    {
        var success = await SysProxyHandler.UpdateSysProxy(_config, clear);
        StatusMessage = !success ? ResUI.SystemProxyError : clear ? ResUI.SystemProxyDisabled : ResUI.SystemProxyEnabled;
    }

    private void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
    {
        // Every status event sets both flags, so any status other than Connected clears
        // IsConnected on the view model and on every row.
        IsConnecting = e.Status == ConnectionStatus.Connecting;
        IsConnected = e.Status == ConnectionStatus.Connected;
        var connectedId = IsConnected ? _vpnService.CurrentProfile?.IndexId : null;
        foreach (var server in Servers)
        {
            server.IsConnected = server.IndexId == connectedId;
        }
    }

    private async Task RemoveServerAsync(ServerDisplayItem? server)
    {
        if (server == null)
        {
            return;
        }
        // A connected server is disconnected before its profile is deleted.
        if (server.IsConnected)
        {
            await DisconnectAsync();
        }
        await SQLiteHelper.Instance.DeleteAsync(server.Profile);
        // The selection is cleared before the row is removed, so SelectedServer never points at a
        // row that is gone.
        if (SelectedServer == server)
        {
            SelectedServer = null;
        }
        Servers.Remove(server);
        StatusMessage = ResUI.StatusServerDeleted;
    }

    private async Task DeleteAllServersAsync()
    {
        if (IsConnected)
        {
            await DisconnectAsync();
        }
        // Every stored profile and every subscription is deleted. Servers is then cleared directly
        // instead of reloaded.
        foreach (var profile in await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync())
        {
            await SQLiteHelper.Instance.DeleteAsync(profile);
        }
        foreach (var subscription in await _subscriptionService.GetSubscriptionsAsync())
        {
            await _subscriptionService.RemoveSubscriptionAsync(subscription.Id);
        }
        SelectedServer = null;
        Servers.Clear();
        StatusMessage = ResUI.StatusAllServersDeleted;
    }

    private void ResetSettings()
    {
        // Every setting returns to its default except AutoStartup, which takes the OS's current
        // state, because a reset does not change the registration.
        _settings = new AppSettings { AutoStartup = _autoStartupService?.IsAutoStartupEnabled() ?? false };
        SaveSettings();
        ApplySettings();
        // _settings was replaced as a whole, so each bound setting is raised again for its control
        // to read.
        foreach (var name in new[] { nameof(LanguageIndex), nameof(EnableTun), nameof(AutoSetSystemProxy), nameof(Mode), nameof(AutoConnect), nameof(RunOnWindowsStart), nameof(RecentServerText) })
        {
            this.RaisePropertyChanged(name);
        }
        StatusMessage = ResUI.StatusSettingsReset;
    }

    /// <summary>Language, and the settings that the core reads, handed on to ResUI and ServiceLib's Config.</summary>
    private void ApplySettings()
    {
        ResUI.Culture = CultureInfo.GetCultureInfo(_settings.Language);
        _config.EnableTun = _settings.EnableTun;
        _config.RuleMode = _settings.RoutingMode;
        _config.SysProxyType = _settings.SystemProxyType;
        // Config is saved each time, so the core sees the values it reads on its next start.
        AppManager.Instance.SaveConfig();
    }

    /// <summary>A TUN or routing change is saved, handed to the core and, while connected, applied at once.</summary>
    private void CoreSettingChanged()
    {
        SaveSettings();
        ApplySettings();
        if (IsConnected)
        {
            // The reconnect is not awaited, so the setter returns at once.
            _ = _vpnService.ReconnectAsync();
        }
    }

    private void SaveSettings()
    {
        // A failed save is shown in the status line; the value stays in memory.
        if (!_settings.Save(out var error))
        {
            StatusMessage = ResUI.ErrorPrefix + error;
        }
    }

    /// <summary>After a language change, asks to restart; Yes starts a new process and shuts this one down.</summary>
    private async Task RequestRestartAsync()
    {
        if (OnLanguageRestartRequested == null || !await OnLanguageRestartRequested())
        {
            return;
        }
        if (Environment.ProcessPath is { } exePath)
        {
            // A new process is started only when the executable's path is known, but shutdown is
            // published either way.
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false });
        }
        AppEvents.ShutdownRequested.Publish(true);
    }
}
