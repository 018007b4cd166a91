using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using ServiceLib.Enums;

namespace PRILEDEX.Shared.Models;

/// <summary>
/// 애플리케이션 설정
/// </summary>
public class AppSettings
{
    /// <summary>
    /// 언어 설정 (ko, zh, en)
    /// </summary>
    public string Language { get; set; } = "ko";

    /// <summary>
    /// The TUN flag and the system proxy settings are stored independently. Nothing here makes one
    /// disable the other.
    /// </summary>
    public bool EnableTun { get; set; } = false;

    /// <summary>
    /// 시스템 프록시 자동 설정
    /// </summary>
    public bool SystemProxyAuto { get; set; } = true;

    /// <summary>
    /// 시스템 프록시 타입
    /// </summary>
    public ESysProxyType SystemProxyType { get; set; } = ESysProxyType.Pac;

    /// <summary>
    /// 라우팅 모드
    /// </summary>
    public ERuleMode RoutingMode { get; set; } = ERuleMode.Global;

    /// <summary>
    /// 라우팅 모드 인덱스 (UI 드롭다운 인덱스)
    /// </summary>
    public int RoutingModeIndex { get; set; } = 1;

    /// <summary>
    /// 윈도우 부팅 시 자동 시작 (아직 설정에 없는경우 대비 내부 저장용)
    /// </summary>
    public bool AutoStartup { get; set; } = false;

    /// <summary>
    /// 앱 시작시 자동연결
    /// </summary>
    public bool AutoConnect { get; set; } = false;

    /// <summary>
    /// 최근 연결한 서버의 IndexId
    /// </summary>
    public string LastConnectedServerId { get; set; } = string.Empty;

    /// <summary>
    /// 최근 연결한 서버의 표시용 이름 (DisplayName)
    /// </summary>
    public string LastConnectedServerName { get; set; } = string.Empty;

    /// <summary>
    /// 설정 파일 경로 (플랫폼 별 다름)
    /// </summary>
    public static string GetConfigPath()
    {
        // Windows uses LocalAppData, macOS uses ApplicationData, and any other OS uses
        // ~/.config/PRILEDEX. Moving between these changes where an existing config is found.
        string? configDir;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRILEDEX");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PRILEDEX");
        }
        else
        {
            configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".config",
                "PRILEDEX");
        }
        // This is a side effect of a path getter: every Load and Save creates the folder. An
        // IOException here is not caught by the try blocks in Load or Save, because the getter
        // runs before them.
        if (!Directory.Exists(configDir))
            Directory.CreateDirectory(configDir);
        return Path.Combine(configDir, "ay_config.json");
    }

    /// <summary>
    /// 설정 로드
    /// </summary>
    public static AppSettings Load(out string? errorMessage)
    {
        errorMessage = null;
        string configPath = GetConfigPath();
        try
        {
            if (File.Exists(configPath))
            {
                string json = File.ReadAllText(configPath);
                // Deserialization is case-sensitive by default, so renaming a property silently
                // drops its saved value and leaves the default. A file containing only "null"
                // yields null, which is replaced by defaults.
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                // Enum members are read and written as numbers because no string converter is
                // configured, so reordering ERuleMode or ESysProxyType shifts the meaning of saved
                // files.
                return settings ?? new AppSettings();
            }
        }
        catch (JsonException ex)
        {
            errorMessage = "설정 파일 형식 오류: " + ex.Message;
        }
        catch (IOException ex)
        {
            errorMessage = "설정 파일 읽기 실패: " + ex.Message;
        }
        catch (Exception ex)
        {
            errorMessage = "설정 로드 실패: " + ex.Message;
        }
        // A missing file is not an error: errorMessage stays null and defaults are returned. Only
        // a read or parse failure sets the message.
        return new AppSettings();
    }

    /// <summary>
    /// 설정 로드 (Legacy - 에러 무시)
    /// </summary>
    public static AppSettings Load() => Load(out _);

    /// <summary>
    /// 설정 저장
    /// </summary>
    public bool Save() => Save(out _);

    /// <summary>
    /// 설정 저장 (에러 메시지 출력 지원)
    /// </summary>
    public bool Save(out string? errorMessage)
    {
        errorMessage = null;
        string configPath = GetConfigPath();
        
        try
        {
            var options = new JsonSerializerOptions 
            { 
                WriteIndented = true 
            };
            string json = JsonSerializer.Serialize(this, options);
            // This overwrites the file in place without a temporary file. A crash partway through
            // can leave truncated JSON, which the next Load reports as a format error and replaces
            // with defaults.
            File.WriteAllText(configPath, json);
            return true;
        }
        catch (IOException ex)
        {
            errorMessage = $"설정 파일 쓰기 실패: {ex.Message}";
        }
        catch (UnauthorizedAccessException ex)
        {
            errorMessage = $"설정 파일 접근 권한 없음: {ex.Message}";
        }
        catch (Exception ex)
        {
            errorMessage = $"설정 저장 실패: {ex.Message}";
        }
        return false;
    }
}
