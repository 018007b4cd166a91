namespace PRILEDEX.Shared.Services;

/// <summary>
/// Connecting and Disconnecting are transitional states that sit between the two resting states,
/// Disconnected and Connected.
/// </summary>
public enum ConnectionStatus
{
    Disconnected,   // ⚪ 미연결
    Connecting,     // 🟡 연결 시도 중
    Connected,      // 🟢 연결됨
    Disconnecting   // 🟡 해제 시도 중
}
