/*
 * Loads the selected program into the edit page while guarding against stale or out-of-order
 * loads, and keeps list selection, search text and the cached device model in step. A shared
 * generation counter, bumped by BumpEditLoadGeneration, lets StartEditLoadCoreAsync drop a load
 * whenever a newer one has started. That load fetches the program on the background queue, runs
 * the HTML persist gate, then moves to the UI dispatcher and calls LoadEditPageAsync.
 * LoadEditPageAsync runs the resolution check against a device model refreshed by SN, then skips
 * the load if program, screen and import status all match the last recorded load. ClearLoadRecord
 * resets that record so the next load always proceeds.
 */
using BLL.Program;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Models;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace Brireria.UI.Program.ViewModel.LeftProgramList;

/// <summary>
/// 节目单视图模型
/// </summary>
public abstract partial class LocalProgramListUCViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the raw cache without checking it against DeviceManager;
    /// ResolveAuthoritativeDeviceModel is what replaces this cache when it is stale.
    /// </summary>
    protected DeviceModel? DeviceModel => _deviceModel;

    /// <summary>
    /// 异步加载编辑页（网络 IO / 重活不得跑在注入的同步回调里占满 UI 线程）
    /// </summary>
    private async Task LoadEditPageAsync(PlayListData playListData, Action screenDataChange, int index = 0, Guid? screenUuid = null)
    {
        NLogHelper.LogDebug("节目测试：LoadEditPage 开始");
        // Without a handler the method returns before the resolution check, so no
        // adaptive-resolution tip is shown either.
        if (LoadEditPageAction == null)
        {
            NLogHelper.LogDebug("节目测试：LoadEditPage LoadEditPageAction == null");
            return;
        }

        NLogHelper.LogDebug($"节目测试：LoadEditPage _lastLoadProgramUuid:{_lastLoadProgramUuid};playListData.Uuid:{playListData?.Uuid};\n_lastLoadScreenUuid:{_lastLoadScreenUuid};screenUuid:{screenUuid};\n_lastLoadImportStatus:{_lastLoadImportStatus};importStatus:{playListData?.ImportTaskStatus}\nplayListData?.SceneItems.Count:{playListData?.SceneItems.Count}\nIndex:{index}");
        if (playListData == null)
        {
            NLogHelper.LogDebug("节目测试：LoadEditPage playListData == null");
        }
        if (playListData?.SceneItems.Count == 0)
        {
            NLogHelper.LogDebug("节目测试：LoadEditPage playListData.SceneItems.Count == 0");
        }
        // Resolved before the repeat-load check, so reselecting the same program still re-runs the
        // resolution check.
        var deviceModel = ResolveAuthoritativeDeviceModel(nameof(LoadEditPageAsync));
        var deviceText = deviceModel == null ? "null" : $"{deviceModel.Sn}({deviceModel.Width}x{deviceModel.Height})";
        var playListText = playListData == null ? "null" : $"{playListData.Uuid}({playListData.Width}x{playListData.Height})";
        NLogHelper.LogDebug(LogModuleType.EditPage, "[ScreenResolution] 分辨率闪烁: LocalProgramListUCViewModel 调用分辨率检查，DeviceModel=" + deviceText + "，playListData=" + playListText);
        CheckResolutionIsAdaptiveAction?.Invoke(deviceModel, playListData);
        // Skips only when an earlier load was recorded and program uuid, screen Guid and
        // ImportTaskStatus all match; a change in import status alone on the same program forces a
        // reload. A null playListData is never skipped.
        if (playListData != null && !string.IsNullOrEmpty(_lastLoadProgramUuid))
        {
            if (_lastLoadProgramUuid == (playListData?.Uuid ?? string.Empty) && _lastLoadScreenUuid == screenUuid && _lastLoadImportStatus == playListData?.ImportTaskStatus)
            {
                NLogHelper.LogDebug("节目测试：选中的节目一致，不用更新");
                return;
            }
        }

        // When the gate returns false the last-load fields stay untouched, so a later attempt for
        // the same program is not mistaken for a repeat.
        var gate = EnsureHtmlEditorPersistedBeforeProgramSwitch;
        if (gate != null && playListData != null)
        {
            var allow = await gate().ConfigureAwait(true);
            if (!allow)
            {
                NLogHelper.LogWarn(LogModuleType.ScreenSave, "切换节目被 HTML Persist 门禁阻止 uuid=" + playListData.Uuid + "（dirty 未落盘，保持当前节目）");
                return;
            }
        }

        // Recorded only after the gate passes. A null playListData records an empty uuid, which
        // fails the IsNullOrEmpty test above, so the next call is never deduplicated.
        _lastLoadScreenUuid = screenUuid;
        _lastLoadProgramUuid = playListData?.Uuid ?? string.Empty;
        _lastLoadImportStatus = playListData?.ImportTaskStatus;
        LoadEditPageAction?.Invoke(playListData!, screenDataChange, index, screenUuid);
        NLogHelper.LogDebug("节目测试：LoadEditPage 完成");
    }

    /// <summary>
    /// 防止切换节目显示错乱的问题
    /// </summary>
    private void StartEditLoadAsync(string uuid, int generation, int pageIndex = 0, Guid? pageUuid = null)
    {
        // 故意不 await，使左侧列表选中可立即返回；附属异步内对 UI 用 InvokeAsync 再次判代次
        _ = StartEditLoadCoreAsync(uuid, generation, pageIndex, pageUuid);
    }

    /// <summary>
    /// Checks the generation three times: before the database read, after it, and again on the UI
    /// thread. Any selection made in between makes this run return quietly.
    /// </summary>
    private async Task StartEditLoadCoreAsync(string uuid, int generation, int pageIndex, Guid? pageUuid)
    {
        var snTag = DeviceModel?.Sn ?? "-";
        NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad begin sn={snTag} progUuid={uuid} gen={generation}");
        // Volatile.Read because this may run off the UI thread while BumpEditLoadGeneration
        // increments the counter with Interlocked.
        if (generation != Volatile.Read(ref _editLoadGeneration))
        {
            NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad cancelled sn={snTag} reason=generationBeforeDb gen={generation}");
            return;
        }
        // The database read runs on the shared background queue at user-action priority.
        // ConfigureAwait(false) means the code after it may not be on the UI thread.
        PlayListData? playListData = await BackgroundTaskQueue.Instance.RunAsync(
            _ => NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(uuid),
            TaskPriority.UserAction).ConfigureAwait(false);
        NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad phase=dbLoad hasData={playListData != null} sn={snTag} progUuid={uuid} gen={generation}");
        if (generation != Volatile.Read(ref _editLoadGeneration))
        {
            NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad cancelled sn={snTag} reason=generationAfterDb gen={generation}");
            return;
        }

        // The gate runs here and, when data was found, again inside LoadEditPageAsync. A refusal
        // keeps the current program and skips the dispatcher step.
        var persistGate = EnsureHtmlEditorPersistedBeforeProgramSwitch;
        if (persistGate != null)
        {
            var allowHtmlSwitch = await persistGate().ConfigureAwait(true);
            if (!allowHtmlSwitch)
            {
                NLogHelper.LogWarn(LogModuleType.ScreenSave,
                    "切换节目被 HTML Persist 门禁阻止 uuid=" + uuid + "（dirty 未落盘，保持当前节目）");
                return;
            }
        }

        // Everything touching PlayLists and the edit page is marshalled to the UI thread at
        // user-interaction priority.
        await UiDispatcherProvider.InvokeAsync(() =>
        {
            // Catches a newer selection made while the gate or the dispatcher queue was pending.
            if (generation != _editLoadGeneration)
            {
                NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad cancelled sn={snTag} reason=generationUi gen={generation}");
                return;
            }
            // Drops the load if the program was removed from the list, or the list cleared, while
            // it was loading.
            if (PlayLists == null || PlayLists.All(x => x.Uuid != uuid))
            {
                NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad end outcome=skipNotInList sn={snTag} progUuid={uuid}");
                return;
            }
            // Not awaited. The lambda returns once LoadEditPageAsync reaches its first await, so
            // the end log can come before the edit page has loaded.
            LoadEditPageAsync(playListData!, SceneDataChanged, pageIndex, pageUuid);
            NLogHelper.LogInfo(LogModuleType.EditPage, $"[PerfTiming] LocalProgramList StartEditLoad end sn={snTag} progUuid={uuid} gen={generation}");
        }, UiDispatchPriority.UserInteraction).ConfigureAwait(false);
    }

    /// <summary>
    /// 按 Uuid 选中列表项，找不到时选中第一项
    /// </summary>
    private void ApplyListSelection(string targetUuid, bool updateSearchEmptyText = true)
    {
        // A blank or unknown targetUuid falls back to the first item. For example, target "b" in
        // the list [a, c] selects a.
        if (PlayLists?.Count > 0)
        {
            SelectedProgram = !string.IsNullOrWhiteSpace(targetUuid)
                ? PlayLists.FirstOrDefault(x => x.Uuid == targetUuid) ?? PlayLists[0]
                : PlayLists[0];
            if (SelectedProgram != null)
            {
                SelectedProgramModel(SelectedProgram);
            }
        }
        else
        {
            SelectedProgram = null;
        }

        if (updateSearchEmptyText)
        {
            // Shown only for non-blank search text and a non-null list with no visible item; a
            // null list yields false.
            IsShowSearchNoneText = !string.IsNullOrWhiteSpace(SearchText) && PlayLists?.Any(x => x.Visibility == Visibility.Visible) == false;
        }
    }

    /// <summary>
    /// Returns the new value; a load started with it stays valid until the next bump.
    /// </summary>
    private int BumpEditLoadGeneration()
    {
        return Interlocked.Increment(ref _editLoadGeneration);
    }


    /// <summary>
    /// 节目单
    /// </summary>
    public ObservableCollection<ProgramModel>? PlayLists
    {
        get => _playLists; set
        {
            SetProperty(ref _playLists, value);
            if (value != null)
            {
                // Each non-null assignment takes the default view, installs
                // SetProgramModelVisibility as the filter and attaches the change handler.
                _itemsView = CollectionViewSource.GetDefaultView(PlayLists);
                _itemsView.Filter = new Predicate<object>(SetProgramModelVisibility);
                _itemsView.CollectionChanged += _itemsView_CollectionChanged;
            }
        }
    }

    /// <summary>
    /// Counts the items left after filtering. An empty view with non-empty search text, whitespace
    /// included, always shows the no-results text; otherwise it falls back to the Visibility test.
    /// </summary>
    private void _itemsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        var count = _itemsView.Cast<object>().Count();
        if (count == 0 && !string.IsNullOrEmpty(SearchText))
        {
            IsShowSearchNoneText = true;
        }
        else
        {
            IsShowSearchNoneText = !string.IsNullOrWhiteSpace(SearchText) && PlayLists?.Any(x => x.Visibility == Visibility.Visible) == false;
        }
    }

    public ProgramModel? SelectedProgram
    {
        get => _selectedProgram; set
        {
            // Leaves edit mode on the previously selected item only when the selection really
            // changes. Setting the same item still logs and calls SetProperty.
            if (value != _selectedProgram)
            {
                if (_selectedProgram != null)
                {
                    _selectedProgram.IsEdit = false;
                }
            }
            NLogHelper.LogDebug($"节目测试：SelectedProgram 变化旧：{_selectedProgram?.Name}；新：{value?.Name}");
            base.SetProperty(ref _selectedProgram, value);
        }
    }

    /// <summary>
    /// Re-syncs the UI through SelectionChanged whatever the old and new programs are.
    /// </summary>
    internal void OnProgramSelectedChanged(ProgramModel? oldProgram, ProgramModel? newProgram)
    {
        // 当SelectedProgram变化时，调用SelectionChanged方法来同步UI
        SelectionChanged();
    }

    public bool IsMultiSelect
    {
        get => _isMultiSelect;
        set
        {
            // Raises PropertyChanged on every set, even when the value is unchanged.
            _isMultiSelect = value; RaisePropertyChanged(nameof(IsMultiSelect));
        }
    }

    /// <summary>
    /// 检查是否多选
    /// </summary>
    public void CheckIsMultiSelect()
    {
        // True for two or more items with IsSelected; a null list compares null >= 2 and gives
        // false.
        IsMultiSelect = PlayLists?.Count(r => r.IsSelected) >= 2;
    }

    /// <summary>
    /// 清除最近一次左侧加载记录，允许同一节目在屏幕焦点变化时重新加载
    /// </summary>
    public void ClearLoadRecord()
    {
        // After this, LoadEditPageAsync cannot treat the next request as a repeat, since
        // _lastLoadProgramUuid is empty.
        _lastLoadProgramUuid = string.Empty;
        _lastLoadScreenUuid = null;
        _lastLoadImportStatus = null;
        _lastLoadedProgramListSn = null;
    }

    /// <summary>
    /// 节目改变
    /// </summary>
    /// <param name="model"></param>
    public void ProgramChanged(PlayListData model)
    {
        // Only the selected program's size is copied in and the list refreshed; changes to any
        // other program are ignored.
        if (SelectedProgram != null)
        {
            if (SelectedProgram.Uuid == model.Uuid)
            {
                SelectedProgram.Height = (int)model.Height;
                SelectedProgram.Width = (int)model.Width;
                RefreshPlaylists();
                return;
            }
        }
    }

    /// <summary>
    /// 所属屏幕 SN 一旦与缓存中的 DeviceModel.Sn 不一致，再取 DeviceModel 即可能为 null；必须切换或宽高变化后刷新缓存
    /// </summary>
    private DeviceModel? ResolveAuthoritativeDeviceModel(string scene)
    {
        // An empty SN, or an SN that DeviceManager cannot find, returns the cache unchanged.
        // Otherwise the registry instance is returned and becomes the new cache when it differs.
        var cached = _deviceModel;
        var sn = cached?.Sn;
        if (string.IsNullOrEmpty(sn))
        {
            NLogHelper.LogDebug(LogModuleType.EditPage, $"[ScreenResolution] ResolveAuthoritativeDeviceModel scene={scene} sn=empty vmHash={GetHashCode()}");
            return cached;
        }

        if (!DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var authoritative) || authoritative == null)
        {
            NLogHelper.LogWarn(LogModuleType.EditPage,
                $"[ScreenResolution] ResolveAuthoritativeDeviceModel scene={scene} sn={sn} authorityMiss=true cached={FormatDeviceResolutionSnapshot(cached)} vmHash={GetHashCode()}");
            return cached;
        }

        // A shared instance always has equal sizes, so resDiverged can only be true when
        // refDiverged already is; it adds detail to the log. For example, a cache of 320×480
        // against a registry entry of 640×480 logs both flags and swaps the cache.
        var refDiverged = !ReferenceEquals(cached, authoritative);
        var resDiverged = cached != null && (cached.Width != authoritative.Width || cached.Height != authoritative.Height);
        if (refDiverged || resDiverged)
        {
            NLogHelper.LogInfo(LogModuleType.EditPage,
                $"[ScreenResolution] ResolveAuthoritativeDeviceModel scene={scene} sn={sn} refDiverged={refDiverged} resolutionDiverged={resDiverged} " +
                $"cachedRef={cached?.GetHashCode()} authRef={authoritative.GetHashCode()} " +
                $"cached={FormatDeviceResolutionSnapshot(cached)} authoritative={FormatDeviceResolutionSnapshot(authoritative)} vmHash={GetHashCode()}");
        }
        else
        {
            NLogHelper.LogDebug(LogModuleType.EditPage,
                $"[ScreenResolution] ResolveAuthoritativeDeviceModel scene={scene} sn={sn} ok {FormatDeviceResolutionSnapshot(authoritative)} vmHash={GetHashCode()}");
        }

        if (refDiverged || resDiverged)
        {
            _deviceModel = authoritative;
        }

        return authoritative;
    }

    /// <summary>
    /// 切屏后若缓存里无 DeviceModel，checkin 会 _deviceModel==null→静默跳过提示，必须用完整节目 Width/Height（如 320×480）再判一次
    /// </summary>
    private void RefreshResolutionTipForCurrentSelection()
    {
        // Unlike StartEditLoadCoreAsync, this reads the program synchronously on the calling
        // thread and is a no-op without a selection, a check handler or stored data.
        if (SelectedProgram == null || CheckResolutionIsAdaptiveAction == null)
        {
            return;
        }

        var pl = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(SelectedProgram.Uuid);
        if (pl == null)
        {
            return;
        }

        CheckResolutionIsAdaptiveAction.Invoke(ResolveAuthoritativeDeviceModel(nameof(RefreshResolutionTipForCurrentSelection)), pl);
    }

    /// <summary>
    /// Logs three size pairs per device, W, SW and DW, so mismatches between them show up in
    /// resolution logs.
    /// </summary>
    private static string FormatDeviceResolutionSnapshot(DeviceModel? deviceModel)
    {
        if (deviceModel == null)
        {
            return "null";
        }

        return $"{deviceModel.Sn}(W={deviceModel.Width}x{deviceModel.Height},SW={deviceModel.ScreenWidth}x{deviceModel.ScreenHeight},DW={deviceModel.DisplayWidth}x{deviceModel.DisplayHeight})";
    }
}
