using ServiceLib.Handler;
using ServiceLib.Models;
using ServiceLib.Helper;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;
using PRILEDEX.Shared.Helpers;

namespace PRILEDEX.Shared.Services;

/// <summary>
/// VLESS 구독 관리 서비스
/// 역할: 구독 URL 관리, 서버 목록 업데이트
/// </summary>
public class SubscriptionService
{
    private readonly Config _config;

    public event EventHandler<SubscriptionUpdateEventArgs>? SubscriptionUpdated;
    public event EventHandler<string>? ErrorOccurred;

    public SubscriptionService(Config config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>
    /// 구독 URL 추가 및 서버 목록 업데이트
    /// </summary>
    public async Task<bool> AddOrUpdateSubscriptionAsync(string subscriptionUrl)
    {
        if (string.IsNullOrWhiteSpace(subscriptionUrl))
        {
            OnError("구독 URL이 비어 있습니다.");
            return false;
        }

        try
        {
            // 구독 아이템 생성 또는 업데이트
            var subItem = await SQLiteHelper.Instance.TableAsync<SubItem>()
                .Where(x => x.Url == subscriptionUrl)
                .FirstOrDefaultAsync();
            if (subItem == null)
            {
                subItem = new SubItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Remarks = "PRILEDEX Subscription",
                    Url = subscriptionUrl,
                    Enabled = true
                };

                // 데이터베이스에 저장
                await SQLiteHelper.Instance.InsertAsync(subItem);
            }

            // 서버 목록 업데이트
            // A failure reported by the handler raises ErrorOccurred, and the method returns
            // false without raising SubscriptionUpdated.
            if (!await UpdateProcessAsync(subItem.Id))
            {
                return false;
            }

            // VLESS 서버만 필터링하여 가져오기
            var vlessServers = await GetVlessServersAsync();
            // The count covers the VLESS profiles from this subscription.
            OnSubscriptionUpdated(vlessServers.Count(x => x.Subid == subItem.Id), subscriptionUrl);
            return true;
        }
        catch (Exception ex)
        {
            OnError($"구독 처리 중 오류 발생: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// VLESS 프로토콜 서버만 필터링하여 목록 반환
    /// </summary>
    public async Task<List<ProfileItem>> GetVlessServersAsync()
    {
        // Loads every stored profile into memory before filtering. An empty table gives an empty
        // list.
        var allServers = await SQLiteHelper.Instance.TableAsync<ProfileItem>().ToListAsync();
        
        // 중앙화된 필터 헬퍼를 사용하여 VLESS만 필터링
        return VlessFilterHelper.FilterVlessOnly(allServers);
    }

    /// <summary>
    /// 구독 서버 목록 갱신
    /// </summary>
    public async Task<bool> UpdateAllSubscriptionsAsync()
    {
        try
        {
            // As above, a handler failure gives false and no success event.
            if (!await UpdateProcessAsync(string.Empty))
            {
                return false;
            }
            var vlessServers = await GetVlessServersAsync();
            OnSubscriptionUpdated(vlessServers.Count, "전체 구독");
            return true;
        }
        catch (Exception ex)
        {
            OnError($"구독 업데이트 중 오류 발생: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs the handler's update of one subscription, or of all with an empty id. A failure that
    /// the handler reports raises ErrorOccurred and gives false.
    /// </summary>
    private async Task<bool> UpdateProcessAsync(string subscriptionId)
    {
        var failed = false;
        await SubscriptionHandler.UpdateProcess(_config, subscriptionId, false, async (bool success, string message) =>
        {
            if (!success)
            {
                failed = true;
                OnError(message);
            }
            await Task.CompletedTask;
        });
        return !failed;
    }

    /// <summary>
    /// 저장된 구독 목록 조회
    /// </summary>
    public async Task<List<SubItem>> GetSubscriptionsAsync()
    {
        return await SQLiteHelper.Instance.TableAsync<SubItem>().ToListAsync();
    }

    /// <summary>
    /// 구독 삭제
    /// </summary>
    public async Task<bool> RemoveSubscriptionAsync(string subscriptionId)
    {
        try
        {
            // Returns false without raising an error when no subscription has this id. The
            // subscription's servers are deleted with it.
            var subItem = await SQLiteHelper.Instance.TableAsync<SubItem>()
                .Where(x => x.Id == subscriptionId)
                .FirstOrDefaultAsync();

            if (subItem != null)
            {
                foreach (var profile in await SQLiteHelper.Instance.TableAsync<ProfileItem>().Where(x => x.Subid == subscriptionId).ToListAsync())
                {
                    await SQLiteHelper.Instance.DeleteAsync(profile);
                }
                await SQLiteHelper.Instance.DeleteAsync(subItem);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            OnError($"구독 삭제 중 오류 발생: {ex.Message}");
            return false;
        }
    }

    private void OnSubscriptionUpdated(int serverCount, string subscriptionName)
    {
        SubscriptionUpdated?.Invoke(this, new SubscriptionUpdateEventArgs(serverCount, subscriptionName));
    }

    private void OnError(string message)
    {
        ErrorOccurred?.Invoke(this, message);
    }
}

/// <summary>
/// 구독 업데이트 이벤트 인자
/// </summary>
public class SubscriptionUpdateEventArgs : EventArgs
{
    public int ServerCount { get; }
    public string SubscriptionName { get; }

    public SubscriptionUpdateEventArgs(int serverCount, string subscriptionName)
    {
        ServerCount = serverCount;
        SubscriptionName = subscriptionName;
    }
}
