namespace PRILEDEX.Shared.Interfaces;

/// <summary>
/// 윈도우 부팅 시 자동 시작 서비스 인터페이스
/// </summary>
public interface IAutoStartupService
{
    /// <summary>
    /// 윈도우 부팅 시 자동 시작 설정
    /// </summary>
    bool SetAutoStartup(bool enable);

    /// <summary>
    /// 윈도우 부팅 시 자동 시작 상태 확인
    /// </summary>
    bool IsAutoStartupEnabled();
}
