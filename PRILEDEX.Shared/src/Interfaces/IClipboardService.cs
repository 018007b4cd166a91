using System.Threading.Tasks;

namespace PRILEDEX.Shared.Interfaces;

/// <summary>
/// 클립보드 관리 서비스 인터페이스
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// 클립보드에서 텍스트 가져오기
    /// </summary>
    Task<string?> GetTextAsync();

    /// <summary>
    /// 클립보드에 텍스트 설정
    /// </summary>
    Task SetTextAsync(string text);

    /// <summary>
    /// 클립보드에 구독 링크가 있는지 확인
    /// </summary>
    Task<bool> HasSubscriptionLinkAsync();
}
