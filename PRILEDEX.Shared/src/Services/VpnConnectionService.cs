using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;
using System;
using System.Threading.Tasks;
using System.IO;

namespace PRILEDEX.Shared.Services;

/// <summary>
/// VPN 연결 관리 서비스
/// 역할: VLESS 서버 연결, 연결 해제, 연결 상태 관리
/// </summary>
public class VpnConnectionService
{
    /// <summary>
    /// _isConnected and _currentProfile are set together after a successful connect and cleared
    /// together on disconnect.
    /// </summary>
    private readonly Config _config;
    private ProfileItem? _currentProfile;
    private bool _isConnected;
    private bool _isInitialized;
    private bool _coreFailed;

    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public bool IsConnected => _isConnected;
    public ProfileItem? CurrentProfile => _currentProfile;

    public VpnConnectionService(Config config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>
    /// VPN 서비스 초기화
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_isInitialized) return;

        _coreFailed = false;
        await CoreManager.Instance.Init(_config, async (bool success, string message) =>
        {
            if (!success)
            {
                _coreFailed = true;
                OnError(message);
            }
            await Task.CompletedTask;
        });

        // A failure reported through the callback leaves the flag unset, so the next connect tries
        // Init again.
        _isInitialized = !_coreFailed;
    }

    /// <summary>
    /// VLESS 서버에 연결
    /// </summary>
    public async Task<bool> ConnectAsync(ProfileItem profile)
    {
        if (profile == null)
        {
            OnError("서버 정보가 없습니다.");
            return false;
        }

        try
        {
            if (!_isInitialized)
            {
                await InitializeAsync();
            }

            // Connecting is raised before the core loads. Every failure path below raises
            // Disconnected, so listeners are not left in Connecting.
            OnStatusChanged(ConnectionStatus.Connecting, profile.Remarks ?? "Unknown");

            // 실제 코어 로딩 및 연결 수행
            _coreFailed = false;
            await CoreManager.Instance.LoadCore(profile);
            
            // 연결 안정화를 위한 잠시 대기
            await Task.Delay(500);

            // 코어가 보고한 실패와 파일 존재 유무로 성공 여부를 확인
            if (_coreFailed || !File.Exists(Utils.GetBinConfigPath("config.json")))
            {
                // A config.json left by an earlier connection does not count when the core
                // reported a failure while loading; its own message has been raised then.
                if (!_coreFailed)
                {
                    OnError("연결 설정 파일 생성 실패");
                }
                OnStatusChanged(ConnectionStatus.Disconnected, string.Empty);
                return false;
            }

            _isConnected = true;
            _currentProfile = profile;
            OnStatusChanged(ConnectionStatus.Connected, profile.Remarks ?? "Unknown");
            return true;
        }
        catch (Exception ex)
        {
            OnError($"연결 중 오류 발생: {ex.Message}");
            OnStatusChanged(ConnectionStatus.Disconnected, string.Empty);
            return false;
        }
    }

    /// <summary>
    /// VPN 연결 해제
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        try
        {
            // If CoreStop throws, the connected state and profile are kept and that state is raised
            // again.
            OnStatusChanged(ConnectionStatus.Disconnecting, _currentProfile?.Remarks ?? string.Empty);
            await CoreManager.Instance.CoreStop();
            _isConnected = false;
            _currentProfile = null;
            OnStatusChanged(ConnectionStatus.Disconnected, string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            OnError($"연결 해제 중 오류 발생: {ex.Message}");
            OnStatusChanged(_isConnected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected, _currentProfile?.Remarks ?? string.Empty);
            return false;
        }
    }

    /// <summary>
    /// 현재 연결 상태 확인 및 재연결
    /// </summary>
    public async Task<bool> ReconnectAsync()
    {
        if (_currentProfile == null)
        {
            OnError("재연결할 서버 정보가 없습니다.");
            return false;
        }

        // Keeps a local copy of the profile because DisconnectAsync clears _currentProfile.
        // Reconnection goes ahead even if the disconnect returned false. Together with the wait in
        // ConnectAsync, this adds about 1.5 s of delay (1000 ms + 500 ms).
        var profile = _currentProfile;
        await DisconnectAsync();
        await Task.Delay(1000);
        return await ConnectAsync(profile);
    }

    private void OnStatusChanged(ConnectionStatus status, string serverName)
    {
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, serverName));
    }

    private void OnError(string message)
    {
        ErrorOccurred?.Invoke(this, message);
    }
}

/// <summary>
/// 연결 상태 이벤트 인자
/// </summary>
public class ConnectionStatusChangedEventArgs : EventArgs
{
    public ConnectionStatus Status { get; }
    public string ServerName { get; }

    public ConnectionStatusChangedEventArgs(ConnectionStatus status, string serverName)
    {
        Status = status;
        ServerName = serverName;
    }
}
