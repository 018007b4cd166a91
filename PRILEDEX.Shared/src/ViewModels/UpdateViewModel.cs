/*
 * Runs update checks for the app, three cores and the geo files one after another on a worker
 * thread, and shows their progress. Each check builds an UpdateService whose callback writes each
 * message to that component's Status property and sets its Updated flag when the text holds a
 * success word. The same callback, and a continuation that runs when the check's task completes,
 * mark the component's entry in _lstUpdated as finished. Each entry must be added to the list
 * before its check starts, because MarkFinished only updates entries it can find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Services;

namespace PRILEDEX.Shared.ViewModels;

/// <summary>
/// View model for the update screen. Each component (the app, three cores and the geo files) has an
/// Enabled switch read when a check starts, a Status line holding the latest service message, and
/// an Updated flag. Updated flags are set to true by a run's messages and reset when each run starts.
/// </summary>
public class UpdateViewModel : ReactiveObject
{
    #region private prop

    /// <summary>
    /// Key for the geo entry in _lstUpdated. MarkFinished finds entries by this exact string.
    /// </summary>
    private const string _geo = "GeoFiles";
    /// <summary>
    /// Key for the app entry, taken from the enum member's name. The same field is used when adding
    /// the entry and in MarkFinished, so the two strings always match.
    /// </summary>
    private readonly string _v2rayN = ECoreType.v2rayN.ToString();
    private Config? _config;
    /// <summary>
    /// Holds one entry for each component checked in the current run, in check order. It is cleared
    /// at the start of every run.
    /// </summary>
    private List<UpdateItemModel> _lstUpdated = new();
    private bool _checkPreRelease = false;
    private bool _v2rayNEnabled = true;
    /// <summary>
    /// Placeholder text shown until the first service message for this component arrives.
    /// </summary>
    private string _v2rayNStatus = "확인 대기 중...";
    private bool _v2rayNUpdated = false;
    private bool _xrayEnabled = true;
    private string _xrayStatus = "확인 대기 중...";
    private bool _xrayUpdated = false;
    private bool _mihomoEnabled = true;
    private string _mihomoStatus = "확인 대기 중...";
    private bool _mihomoUpdated = false;
    private bool _singBoxEnabled = true;
    private string _singBoxStatus = "확인 대기 중...";
    private bool _singBoxUpdated = false;
    private bool _geoFilesEnabled = true;
    private string _geoFilesStatus = "확인 대기 중...";
    private bool _geoFilesUpdated = false;

    #endregion private prop

    #region Properties

    /// <summary>
    /// Starts from the config's CheckPreReleaseUpdate value, or false when that item is missing. It
    /// only affects the app and Xray checks, since mihomo and sing_box are always checked with
    /// false. The setter only raises a change notification and writes nothing back to the config.
    /// </summary>
    public bool CheckPreRelease
    {
        get => _checkPreRelease;
        set => this.RaiseAndSetIfChanged(ref _checkPreRelease, value);
    }

    public bool V2rayNEnabled
    {
        get => _v2rayNEnabled;
        set => this.RaiseAndSetIfChanged(ref _v2rayNEnabled, value);
    }

    public string V2rayNStatus
    {
        get => _v2rayNStatus;
        set => this.RaiseAndSetIfChanged(ref _v2rayNStatus, value);
    }

    public bool V2rayNUpdated
    {
        get => _v2rayNUpdated;
        set => this.RaiseAndSetIfChanged(ref _v2rayNUpdated, value);
    }

    public bool XrayEnabled
    {
        get => _xrayEnabled;
        set => this.RaiseAndSetIfChanged(ref _xrayEnabled, value);
    }

    public string XrayStatus
    {
        get => _xrayStatus;
        set => this.RaiseAndSetIfChanged(ref _xrayStatus, value);
    }

    public bool XrayUpdated
    {
        get => _xrayUpdated;
        set => this.RaiseAndSetIfChanged(ref _xrayUpdated, value);
    }

    public bool MihomoEnabled
    {
        get => _mihomoEnabled;
        set => this.RaiseAndSetIfChanged(ref _mihomoEnabled, value);
    }

    public string MihomoStatus
    {
        get => _mihomoStatus;
        set => this.RaiseAndSetIfChanged(ref _mihomoStatus, value);
    }

    public bool MihomoUpdated
    {
        get => _mihomoUpdated;
        set => this.RaiseAndSetIfChanged(ref _mihomoUpdated, value);
    }

    public bool SingBoxEnabled
    {
        get => _singBoxEnabled;
        set => this.RaiseAndSetIfChanged(ref _singBoxEnabled, value);
    }

    public string SingBoxStatus
    {
        get => _singBoxStatus;
        set => this.RaiseAndSetIfChanged(ref _singBoxStatus, value);
    }

    public bool SingBoxUpdated
    {
        get => _singBoxUpdated;
        set => this.RaiseAndSetIfChanged(ref _singBoxUpdated, value);
    }

    public bool GeoFilesEnabled
    {
        get => _geoFilesEnabled;
        set => this.RaiseAndSetIfChanged(ref _geoFilesEnabled, value);
    }

    public string GeoFilesStatus
    {
        get => _geoFilesStatus;
        set => this.RaiseAndSetIfChanged(ref _geoFilesStatus, value);
    }

    public bool GeoFilesUpdated
    {
        get => _geoFilesUpdated;
        set => this.RaiseAndSetIfChanged(ref _geoFilesUpdated, value);
    }

    #endregion Propertus

    public System.Windows.Input.ICommand CheckUpdateCommand { get; }

    public UpdateViewModel()
    {
        // Throws when the app has no config, so the null checks in the check methods never return
        // early for an object built here.
        _config = AppManager.Instance.Config ?? throw new InvalidOperationException("Config is null");

        CheckUpdateCommand = ReactiveCommand.CreateFromTask(CheckUpdateAsync);

        CheckPreRelease = _config.CheckUpdateItem?.CheckPreReleaseUpdate ?? false;
    }

    private async Task CheckUpdateAsync()
    {
        // Task.Run moves the whole sequence off the calling thread. The property setters in the
        // callbacks therefore raise their change notifications from that worker thread.
        await Task.Run(CheckUpdateTask);
    }

    private async Task CheckUpdateTask()
    {
        // An exception from any step ends the run with no message, and the components after it are
        // not checked.
        try
        {
            _lstUpdated.Clear();
            // The chained assignment clears all five flags before any check runs. A flag left true
            // from an earlier run therefore cannot show for a component that is disabled this
            // time.
            V2rayNUpdated = XrayUpdated = MihomoUpdated = SingBoxUpdated = GeoFilesUpdated = false;
            if (V2rayNEnabled)
            {
                _lstUpdated.Add(new() { CoreType = _v2rayN, });
                await CheckUpdateN(CheckPreRelease);
            }

            if (XrayEnabled)
            {
                _lstUpdated.Add(new() { CoreType = ECoreType.Xray.ToString(), });
                await CheckUpdateCore(ECoreType.Xray, CheckPreRelease);
            }

            if (MihomoEnabled)
            {
                _lstUpdated.Add(new() { CoreType = ECoreType.mihomo.ToString(), });
                // mihomo and sing_box ignore CheckPreRelease and are always checked for stable
                // releases only.
                await CheckUpdateCore(ECoreType.mihomo, false);
            }

            if (SingBoxEnabled)
            {
                _lstUpdated.Add(new() { CoreType = ECoreType.sing_box.ToString(), });
                await CheckUpdateCore(ECoreType.sing_box, false);
            }

            if (GeoFilesEnabled)
            {
                _lstUpdated.Add(new() { CoreType = _geo, });
                await CheckUpdateGeo();
            }

            // Completes at once and has no effect on any state.
            await UpdateFinished();
        }
        catch (Exception)
        {
        }
    }

    private async Task CheckUpdateGeo()
    {
        if (_config == null) return;
        // The callback may run once for each service message. The ContinueWith continuation runs
        // when UpdateGeoFileAll's task completes, whether it succeeded or not, so the geo entry is
        // marked finished in every case.
        await new UpdateService(_config, async (bool success, string msg) =>
        {
            await UpdateViewGeo(msg);
            if (success)
            {
                MarkFinished(_geo, "");
            }
        }).UpdateGeoFileAll().ContinueWith((_) =>
        {
            MarkFinished(_geo, "");
        });
    }

    private async Task CheckUpdateN(bool preRelease)
    {
        if (_config == null) return;
        await new UpdateService(_config, async (bool success, string msg) =>
        {
            await UpdateViewV2rayN(msg);
            if (success)
            {
                // On success the message text itself is stored as the entry's FileName.
                MarkFinished(_v2rayN, msg);
            }
        }).CheckUpdateGuiN(preRelease).ContinueWith((_) =>
        {
            MarkFinished(_v2rayN, "");
        });
    }

    private async Task CheckUpdateCore(ECoreType type, bool preRelease)
    {
        if (_config == null) return;
        await new UpdateService(_config, async (bool success, string msg) =>
        {
            await UpdateViewCore(type.ToString(), msg);
            if (success)
            {
                MarkFinished(type.ToString(), msg);
            }
        }).CheckUpdateCore(type, preRelease).ContinueWith((_) =>
        {
            MarkFinished(type.ToString(), "");
        });
    }

    /// <summary>
    /// Marks the first entry whose CoreType equals the key and returns quietly when there is none.
    /// An empty fileName keeps any FileName set earlier. For example, a success callback stores a
    /// message as the FileName, and the continuation's later call with "" leaves that name in
    /// place.
    /// </summary>
    private void MarkFinished(string coreType, string fileName)
    {
        var item = _lstUpdated.FirstOrDefault(x => x.CoreType == coreType);
        if (item == null)
        {
            return;
        }

        item.IsFinished = true;
        if (!string.IsNullOrEmpty(fileName))
        {
            item.FileName = fileName;
        }
    }

    private async Task UpdateFinished()
    {
        await Task.CompletedTask;
    }

    private async Task UpdateViewGeo(string msg)
    {
        GeoFilesStatus = msg;
        // Any of the listed substrings sets the flag. Nothing in a run sets it back to false, so a
        // later failure message changes GeoFilesStatus but leaves GeoFilesUpdated true.
        if (msg.Contains("성공") || msg.Contains("완료") || msg.Contains("Successfully") || msg.Contains("successfully") || msg.Contains("完成") || msg.Contains("成功"))
        {
            GeoFilesUpdated = true;
        }

        await Task.CompletedTask;
    }

    private async Task UpdateViewV2rayN(string msg)
    {
        V2rayNStatus = msg;
        // The app and the cores test for only two substrings, which is a smaller set than the geo
        // check uses.
        if (msg.Contains("성공") || msg.Contains("최신"))
        {
            V2rayNUpdated = true;
        }
        
        await Task.CompletedTask;
    }

    private async Task UpdateViewCore(string coreType, string msg)
    {
        // The case labels are enum member names, and an enum's ToString returns that same name, so
        // type.ToString() from CheckUpdateCore lands in the right case. Any other core type
        // changes no property.
        switch (coreType)
        {
            case nameof(ECoreType.Xray):
                XrayStatus = msg;
                if (msg.Contains("성공") || msg.Contains("최신"))
                {
                    XrayUpdated = true;
                }
                break;
            case nameof(ECoreType.mihomo):
                MihomoStatus = msg;
                if (msg.Contains("성공") || msg.Contains("최신"))
                {
                    MihomoUpdated = true;
                }
                break;
            case nameof(ECoreType.sing_box):
                SingBoxStatus = msg;
                if (msg.Contains("성공") || msg.Contains("최신"))
                {
                    SingBoxUpdated = true;
                }
                break;
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// 업데이트 상태를 추적하는 내부 클래스
/// </summary>
internal class UpdateItemModel
{
    /// <summary>
    /// Key matched by MarkFinished, either an enum member name or the geo constant.
    /// </summary>
    public string CoreType { get; set; }
    public bool IsFinished { get; set; } = false;
    /// <summary>
    /// Stays null until a success callback passes a non-empty message.
    /// </summary>
    public string? FileName { get; set; }
}
