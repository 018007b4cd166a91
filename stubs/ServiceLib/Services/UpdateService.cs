// Stand-in for the outside ServiceLib library: the update check. It asks the release server set in
// Config.ReleaseServerUrl for each component's latest version ({url}/{component}/latest.json, or
// prerelease.json, holding {"version": "...", "file": "..."}), compares it with the installed one,
// downloads what is newer into bin/, and reports each step through the callback.
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models;

namespace ServiceLib.Services;

public class UpdateService
{
    private static readonly string[] _geoFiles = ["geoip.dat", "geosite.dat"];

    private readonly Config _config;
    private readonly Func<bool, string, Task> _updateFunc;

    public UpdateService(Config config, Func<bool, string, Task> updateFunc)
    {
        _config = config;
        _updateFunc = updateFunc;
    }

    /// <summary>Checks the program itself against its assembly version.</summary>
    public Task CheckUpdateGuiN(bool preRelease)
    {
        return CheckComponent(ECoreType.v2rayN, preRelease, Assembly.GetEntryAssembly()?.GetName().Version);
    }

    /// <summary>Checks a core against the version that its binary under bin/ prints.</summary>
    public Task CheckUpdateCore(ECoreType type, bool preRelease)
    {
        return CheckComponent(type, preRelease, InstalledCoreVersion(type));
    }

    /// <summary>Downloads geoip.dat and geosite.dat into bin/.</summary>
    public async Task UpdateGeoFileAll()
    {
        try
        {
            using var http = NewClient();
            foreach (var file in _geoFiles)
            {
                await File.WriteAllBytesAsync(Utils.GetBinPath(file), await http.GetByteArrayAsync($"{BaseUrl()}/geo/{file}"));
                await _updateFunc(true, $"{file} 다운로드 완료");
            }
            await _updateFunc(true, "지오 파일 업데이트 성공");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            await _updateFunc(false, $"지오 파일 업데이트 실패: {ex.Message}");
        }
    }

    private async Task CheckComponent(ECoreType type, bool preRelease, Version? installed)
    {
        var name = type.ToString();
        try
        {
            await _updateFunc(false, $"{name} 업데이트 확인 중...");
            using var http = NewClient();
            var folder = name.ToLowerInvariant();
            var json = await http.GetStringAsync($"{BaseUrl()}/{folder}/{(preRelease ? "prerelease" : "latest")}.json");
            var release = JsonDocument.Parse(json).RootElement;
            var latestText = release.GetProperty("version").GetString() ?? string.Empty;
            var latest = ParseVersion(latestText) ?? throw new InvalidOperationException($"잘못된 버전: {latestText}");
            if (installed != null && latest <= installed)
            {
                await _updateFunc(true, $"{name}: 현재 버전 {installed}이(가) 최신 버전입니다.");
                return;
            }

            var file = Path.GetFileName(release.GetProperty("file").GetString() ?? string.Empty);
            var target = Path.Combine(Directory.CreateDirectory(Utils.GetBinPath(folder)).FullName, file);
            await File.WriteAllBytesAsync(target, await http.GetByteArrayAsync($"{BaseUrl()}/{folder}/{file}"));
            await _updateFunc(true, $"{name} {latestText} 다운로드 성공: {target}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
            or JsonException or KeyNotFoundException or IOException)
        {
            await _updateFunc(false, $"{name} 업데이트 확인 실패: {ex.Message}");
        }
    }

    private string BaseUrl()
    {
        if (string.IsNullOrWhiteSpace(_config.ReleaseServerUrl))
        {
            throw new InvalidOperationException("릴리스 서버가 설정되지 않았습니다.");
        }
        return _config.ReleaseServerUrl.TrimEnd('/');
    }

    private static HttpClient NewClient() => new() { Timeout = TimeSpan.FromSeconds(30) };

    private static Version? InstalledCoreVersion(ECoreType type)
    {
        var binary = Utils.GetBinPath(Path.Combine(type.ToString().ToLowerInvariant(), type == ECoreType.sing_box ? "sing-box" : type.ToString().ToLowerInvariant()));
        if (!File.Exists(binary))
        {
            return null;
        }
        try
        {
            var psi = new ProcessStartInfo(binary, type == ECoreType.mihomo ? "-v" : "version") { RedirectStandardOutput = true, UseShellExecute = false };
            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return ParseVersion(output);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>The first dotted number in text, e.g. "Xray 1.8.4 (Go)" gives 1.8.4.</summary>
    private static Version? ParseVersion(string text)
    {
        var match = Regex.Match(text, @"\d+(\.\d+){1,3}");
        return match.Success ? Version.Parse(match.Value) : null;
    }
}
