// Stand-in for the outside ServiceLib library: the subscription update, written from PRILEDEX's
// callers.
using System.Net;
using ServiceLib.Helper;
using ServiceLib.Models;

namespace ServiceLib.Handler;

public static class SubscriptionHandler
{
    /// <summary>
    /// Downloads the subscription subId, or every enabled one when subId is empty, and replaces its
    /// servers with the ones its body lists. Each subscription's outcome goes to updateFunc.
    /// </summary>
    public static async Task UpdateProcess(Config config, string subId, bool blProxy, Func<bool, string, Task> updateFunc)
    {
        var subs = await SQLiteHelper.Instance.TableAsync<SubItem>().ToListAsync();
        subs = subs.Where(s => string.IsNullOrEmpty(subId) ? s.Enabled : s.Id == subId).ToList();
        if (subs.Count == 0)
        {
            await updateFunc(false, "구독이 없습니다.");
            return;
        }

        using var http = new HttpClient(new HttpClientHandler
        {
            UseProxy = blProxy,
            Proxy = blProxy ? new WebProxy($"http://127.0.0.1:{config.LocalPort + 1}") : null,
        }) { Timeout = TimeSpan.FromSeconds(30) };

        foreach (var sub in subs)
        {
            string body;
            try
            {
                body = await http.GetStringAsync(sub.Url);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                await updateFunc(false, $"{sub.Remarks}: 다운로드 실패: {ex.Message}");
                continue;
            }

            var profiles = ConfigHandler.ParseLinks(body);
            if (profiles.Count == 0)
            {
                await updateFunc(false, $"{sub.Remarks}: 서버를 찾을 수 없습니다.");
                continue;
            }

            var old = await SQLiteHelper.Instance.TableAsync<ProfileItem>().Where(p => p.Subid == sub.Id).ToListAsync();
            foreach (var profile in old)
            {
                await SQLiteHelper.Instance.DeleteAsync(profile);
            }
            foreach (var profile in profiles)
            {
                profile.Subid = sub.Id;
                // A server the subscription still lists keeps its id, so the connected row and
                // the last connected server still find it; each stored id is taken once.
                var kept = old.Find(x => ConfigHandler.IsSameServer(x, profile));
                if (kept != null)
                {
                    profile.IndexId = kept.IndexId;
                    old.Remove(kept);
                }
                await SQLiteHelper.Instance.InsertAsync(profile);
            }
            await updateFunc(true, $"{sub.Remarks}: {profiles.Count}개 서버 업데이트 성공");
        }
    }
}
