using ReactiveUI;
using ServiceLib.Models;

namespace PRILEDEX.Shared.Models;

/// <summary>
/// 서버 목록 표시용 아이템
/// </summary>
public class ServerDisplayItem : ReactiveObject
{
    /// <summary>
    /// This is never null because the constructor throws on a null profile. The display properties
    /// read it live, so changing Remarks does not raise change notifications for them.
    /// </summary>
    public ProfileItem Profile { get; }

    /// <summary>
    /// 원본 Remarks 값 (V2rayN 정책: 원본 노드명 유지)
    /// </summary>
    public string Remarks => Profile.Remarks ?? "Unknown";
    
    /// <summary>
    /// UI 표시용 서버 이름 (웹에서 보던 형태: "SEOUL-01 (PLAN:PRIMETIER)" → "SEOUL-01")
    /// </summary>
    public string DisplayName
    {
        get
        {
            string name = Profile.Remarks ?? "Unknown";

            // 괄호 안의 텍스트 제거 (예: "SEOUL-01 (PLAN:PRIMETIER)" → "SEOUL-01")
            int parenIndex = name.IndexOf('(');
            // The check uses > 0, not >= 0. A name that starts with "(" or "[" is kept whole,
            // because cutting it would leave an empty string.
            if (parenIndex > 0)
            {
                name = name.Substring(0, parenIndex).Trim();
            }

            // 대괄호 안의 텍스트 제거 (예: "SEOUL-01 [PLAN]" → "SEOUL-01")
            int bracketIndex = name.IndexOf('[');
            // This runs on the result of the parenthesis trim. "SEOUL-01 [A] (B)" becomes
            // "SEOUL-01 [A]" and then "SEOUL-01".
            if (bracketIndex > 0)
            {
                name = name.Substring(0, bracketIndex).Trim();
            }

            return name;
        }
    }
    
    public string Address => Profile.Address ?? "";
    public string Type => Profile.ConfigType.ToString();
    public string IndexId => Profile.IndexId;
    
    private int _delay = -1;
    /// <summary>
    /// 핑 속도 (ms)
    /// -1: 아직 측정 안 함 (초기값)
    /// 0: 측정 중
    /// -2: 실패
    /// 양수: 실제 핑 값
    /// </summary>
    public int Delay
    {
        get => _delay;
        set
        {
            // The dependent properties are raised even when the value did not change, so setting
            // the same delay still refreshes the text, color and indicator.
            this.RaiseAndSetIfChanged(ref _delay, value);
            this.RaisePropertyChanged(nameof(DelayText));
            this.RaisePropertyChanged(nameof(DelayColor));
            this.RaisePropertyChanged(nameof(StatusIndicator));
        }
    }
    
    /// <summary>
    /// 핑 표시 텍스트
    /// </summary>
    public string DelayText
    {
        get
        {
            // Values other than the three sentinels, including negatives such as -3, are shown as
            // "<n>ms".
            return _delay switch
            {
                -1 => "---",      // 아직 측정 안 함
                0 => "...",        // 측정 중
                -2 => "실패",      // 실패
                _ => $"{_delay}ms" // 실제 핑 값
            };
        }
    }
    
    /// <summary>
    /// 핑에 따른 컬러 (UI 표시용)
    /// </summary>
    public string DelayColor
    {
        get
        {
            // Ranges: up to 100 ms is green, 101–300 is light green, 301–500 is orange, and above
            // 500 is red. Unlisted negatives fall into the green branch. The sentinel cases must
            // stay above the <= patterns, or -1 and -2 would match the ranges first.
            return _delay switch
            {
                -1 => "#999999",      // 회색 (아직 측정 안 함)
                0 => "#FF9800",       // 주황색 (측정 중)
                -2 => "#F44336",      // 빨강색 (실패)
                <= 100 => "#4CAF50",  // 녹색 (양호)
                <= 300 => "#8BC34A",  // 연두색 (좋음)
                <= 500 => "#FF9800",  // 주황색 (보통)
                _ => "#F44336"        // 빨강색 (느림)
            };
        }
    }
    
    /// <summary>
    /// 상태 표시 (웹 LED 형태)
    /// </summary>
    public string StatusIndicator
    {
        get
        {
            // The 300 ms cutoff matches the upper end of the light-green color band above.
            return _delay switch
            {
                -1 => "○",     // 회색 원 (아직 측정 안 함)
                0 => "◎",      // 이중 원 (측정 중)
                -2 => "✕",     // 실패
                <= 300 => "●", // 녹색 원 (양호)
                _ => "◐"       // 주황/빨강 원 (보통/느림)
            };
        }
    }

    private bool _isConnected = false;
    /// <summary>
    /// 연결 상태 (녹색 강조 표시용)
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    private bool _isTesting = false;
    /// <summary>
    /// 핑 테스트 중인지 여부
    /// </summary>
    public bool IsTesting
    {
        get => _isTesting;
        set => this.RaiseAndSetIfChanged(ref _isTesting, value);
    }

    private bool _isSelected = false;
    /// <summary>
    /// 선택 상태 (화살표 표시용)
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public ServerDisplayItem(ProfileItem profile)
    {
        Profile = profile ?? throw new System.ArgumentNullException(nameof(profile));
    }
}
