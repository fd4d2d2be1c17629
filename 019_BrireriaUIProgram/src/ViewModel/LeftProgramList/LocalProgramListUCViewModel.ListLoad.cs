/*
 * Loads the device's local program list into the left-hand panel and handles the device program
 * window and search box commands. LoadPlayListFromDB first queries, off the UI thread, which
 * program is bound to the current device SN. It then runs a list track, which it awaits, that
 * binds metadata to PlayLists and selects an item. When a bound id exists it also starts an edit
 * track, which it does not await, that opens the bound program in the editor. Stale results are
 * dropped by re-checking the SN captured at the start and the _editLoadGeneration counter before
 * each UI apply. A metadata load task is cached under _programListDataLoadLock, so a preload and
 * the next load share it until the list track clears it.
 */
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.DAL.DBModel;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View.LeftProgramList;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using PlayListData = Brireria.Core.Program.Model.Data.PlayListData;
using PlayListService = BLL.Program.PlayListService;
namespace Brireria.UI.Program.ViewModel.LeftProgramList;

public abstract partial class LocalProgramListUCViewModel : ViewModelBase
{
    /// <summary>
    /// Created on first access and then reused; the command can always execute.
    /// </summary>
    public ICommand OpenDeviceProgramWindowCommand
    {
        get
        {
            return _OpenDeviceProgramWindowCommand ??= new DelegateCommand<object>(OnOpenDeviceProgramWindow, arg => true);
        }
    }

    /// <summary>
    /// Opens the device program window as a modal dialog, or asks for a login first when the device
    /// cannot be reached.
    /// </summary>
    public void OnOpenDeviceProgramWindow(object obj)
    {
        if (_deviceModel is null)
        {
            NLogHelper.LogError("DeviceModel is null");
            return;
        }
        // An unlogged or lost device gets LoginAction instead of the window; if no LoginAction is
        // set, nothing happens.
        if (_deviceModel.Status == DeviceStatus.UnLogined || DeviceModel.Status == DeviceStatus.Lost)
        {
            LoginAction?.Invoke();
            return;
        }
        //  加载播放盒节目窗口
        DeviceProgramWindow deviceProgramWindow = new DeviceProgramWindow(_deviceModel);
        //  获取播放盒节目窗口的DataContext
        DeviceProgramWindowViewModel deviceProgramWindowViewModel = deviceProgramWindow.DataContext as DeviceProgramWindowViewModel;

        if (deviceProgramWindowViewModel != null)
        {
            //  绑定创建节目事件
            deviceProgramWindowViewModel.CreateNewProgramAction = async (res, downStatus, refresh, programId) =>
                {
                    NLogHelper.LogDebug($"节目测试：CreateNewProgramAction start {res} {refresh}");
                    // Release happens only when WaitAsync completed, so an exception thrown while
                    // recording the relation does not release a semaphore that was never taken.
                    var semaphoreAcquired = false;
                    try
                    {
                        //  记录关联关系
                        if (DeviceModel != null){
                            NLogHelper.LogDebug("播放盒导入更新关联关系Sn="+DeviceModel.Sn+",Uuid="+programId);
                            NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, programId,
                                0);
                        }
                        await  _importSemaphore.WaitAsync();
                        semaphoreAcquired = true;
                        //  重新加载节目列表
                        await  LoadPlayListFromDB();
                        //  选中创建出来的节目
                        var programModel = SelectedProgram;
                        SelectedProgram = _allProgramModel.FirstOrDefault(x => x.Uuid == res);
                        //  选中节目事件
                        OnProgramSelectedChanged(programModel, SelectedProgram);
                    }
                    finally
                    {
                        if (semaphoreAcquired)
                        {
                            _importSemaphore.Release();
                        }
                        NLogHelper.LogDebug($"节目测试：CreateNewProgramAction end {res} {refresh}");
                    }
                };
        }
        //  显示播放盒节目窗口
        deviceProgramWindow.ShowDialog();
    }

    // 打开搜索文字框
    public ICommand ShowSearchTextCommand
    {
        get
        {
            return _showSearchTextCommand ??= new DelegateCommand<object>(OnShowSearchTextCommand, arg => true);
        }
    }

    /// <summary>
    /// Shows the search text box and hides the search button; OnHiddenSearchTextCommand reverses
    /// both flags.
    /// </summary>
    public void OnShowSearchTextCommand(object obj)
    {
        IsShowSearchText = true;
        IsShowSearchBtn = false;
    }


    // 关闭搜索文字框
    public ICommand HiddenSearchTextCommand
    {
        get
        {
            return _hiddenSearchTextCommand ??= new DelegateCommand<object>(OnHiddenSearchTextCommand, arg => true);
        }
    }

    public void OnHiddenSearchTextCommand(object obj)
    {
        IsShowSearchText = false;
        IsShowSearchBtn = true;
    }

    /// <summary>
    /// 加载播放列表数据
    /// </summary>
    protected async Task LoadPlayListFromDB()
    {
        // snTag is "-" for logging when there is no device or SN. snAtStart keeps the raw value,
        // including null, for the later ordinal comparisons.
        string snTag = DeviceModel?.Sn ?? "-";
        string snAtStart = DeviceModel?.Sn;
        NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] LocalProgramList LoadPlayListFromDB begin sn={snTag}");
        try
        {
            // An empty or missing SN skips the relation query, so the load continues with no bound
            // program.
            DeviceRelatedProgramsEntity related =
                string.IsNullOrEmpty(snTag) || snTag == "-"
                    ? null
                    : await Task.Run(() => NormalSingleton<PlayListService>.Instance.QueryDeviceRelatedProgram(snTag))
                        .ConfigureAwait(false);

            // If the device changed while the relation was being queried, the whole load is
            // abandoned without touching the list.
            if (!string.Equals(snAtStart, DeviceModel?.Sn, StringComparison.Ordinal))
            {
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[PerfTiming] LocalProgramList LoadPlayListFromDB end sn={snTag} outcome=snChanged");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Program,
                $"[PerfTiming] LocalProgramList LoadPlayListFromDB phase=related hasRelated={related != null} " +
                $"programId={related?.ProgramId ?? "-"} sn={snTag}");

            // Bumping the generation invalidates any edit load started earlier. The returned value
            // identifies this round's edit track.
            var generation = BumpEditLoadGeneration();
            Task<PlayListData> parallelEditDataTask = null;
            // The bound program's full data is fetched on the background queue at the same time as
            // the metadata list.
            if (related != null && !string.IsNullOrWhiteSpace(related.ProgramId))
            {
                var editUuid = related.ProgramId;
                parallelEditDataTask = BackgroundTaskQueue.Instance.RunAsync(
                    _ => NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(editUuid));
            }

            // A JT instance loads JtDiscolor programs, and any other instance loads Edit programs.
            // A preload task of the same type is reused instead of querying again.
            var programType = IsJT ? ProgramType.JtDiscolor : ProgramType.Edit;
            var initMetaTask = GetOrStartProgramListDataLoadTask(programType);

            // The list track is awaited, so this method returns after the list is bound and the
            // catch below sees its exceptions. The edit track is started without awaiting.
            await RunDeviceSwitchListTrackAsync(snTag, snAtStart, related, initMetaTask);
            NLogHelper.LogInfo(LogModuleType.Program,
                $"[PerfTiming] LocalProgramList LoadPlayListFromDB RunDeviceSwitchListTrackAsyncd end sn={snTag}");
            // The edit track runs only when a bound program id exists. It is discarded with "_ =",
            // so its exceptions are not caught by the handler below.
            if (related != null && parallelEditDataTask != null && !string.IsNullOrWhiteSpace(related.ProgramId))
            {
                _ = RunDeviceSwitchEditTrackAsync(snTag, snAtStart, related.ProgramId, generation, parallelEditDataTask);
            }
            NLogHelper.LogInfo(LogModuleType.Program,
                $"[PerfTiming] LocalProgramList LoadPlayListFromDB end sn={snTag}");
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Program,
                $"[PerfTiming] LocalProgramList LoadPlayListFromDB end sn={snTag} outcome=exception", ex);
        }
    }

    /// <summary>
    /// Waits for the metadata list, builds the display order, and binds it on the UI thread. It
    /// then selects a program and, when the bound program is not loading in parallel, starts the
    /// edit load for the selection.
    /// </summary>
    private async Task RunDeviceSwitchListTrackAsync(
        string snTag,
        string snAtStart,
        DeviceRelatedProgramsEntity related,
        Task<List<ProgramModel>> initMetaTask)
    {
        try
        {
            var source = await initMetaTask.ConfigureAwait(false);
            // A null metadata result ends the track without changing the bound list; the cached
            // task is still cleared in finally.
            if (source == null)
            {
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[PerfTiming] LocalProgramList LoadPlayListFromDB end sn={snTag} outcome=nullPlaylists");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Program,
                $"[PerfTiming] LocalProgramList LoadPlayListFromDB phase=listMeta count={source.Count} sn={snTag}");

            var plan = BuildRelatedLoadPlan(source, related);

            // 本页已有缓存且目标不在当前列表（无绑定行 / 绑定 Uuid 无效）时，
            // 在回主线程 apply 之前去掉 parallel 并递增世代，避免 editUi 晚于/早于 apply 时用 meta 列表
            if (!plan.CanParallelEdit && related != null && !string.IsNullOrWhiteSpace(related.ProgramId))
            {
                BumpEditLoadGeneration();
            }

            var displayList = PrepareDisplayListForBind(source, plan);
            // This is awaited, so the list track ends once the list is bound. The SN is checked
            // again on the UI thread because the device may have switched while the metadata loaded.
            await UiDispatcherProvider.InvokeAsync(() =>
            {
                if (!string.Equals(snAtStart, DeviceModel?.Sn, StringComparison.Ordinal))
                {
                    return;
                }

                // Rebinding resets the search text and the "all" filter. PlayLists is replaced
                // with a new collection rather than changed item by item.
                _allProgramModel = displayList;
                SearchText = string.Empty;
                IsAll = true;
                var newObservableCollection = new ObservableCollection<ProgramModel>();
                foreach (var item in _allProgramModel)
                {
                    newObservableCollection.Add(item);
                }
                PlayLists = newObservableCollection;
                RefreshAllProgramAiStatus();

                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[PerfTiming] LocalProgramList LoadPlayListFromDB phase=bindLists count={displayList.Count} sn={snTag}");
                var selectPinUuid = plan.PinUuid;
                var createdNew = false;
                // When the plan asks for a default program, TryAddPlayListFromDeviceLoad may add
                // one, and its uuid replaces the pin to select.
                if (plan.CreateDefaultProgram)
                {
                    createdNew = TryAddPlayListFromDeviceLoad(false, out var pinUuid);
                    selectPinUuid = pinUuid;
                }

                ApplyListSelection(selectPinUuid, true);
                var pendingEditUuid = SelectedProgram?.Uuid;
                // When the bound program is not loading in parallel, the editor would otherwise
                // stay empty, so the selected program's edit data is loaded with the current
                // generation.
                if (!plan.CanParallelEdit && !string.IsNullOrEmpty(pendingEditUuid))
                {
                    StartEditLoadAsync(pendingEditUuid, _editLoadGeneration, 0, null);
                }
                // 本轮设备级切换已完成列表首次加载，标记 SN 以便再次切换时无条件重载
                _lastLoadedProgramListSn = DeviceModel?.Sn;
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"[PerfTiming] LocalProgramList LoadPlayListFromDB phase=applySelection sn={snAtStart ?? "-"} createdNew={createdNew} parallelEdit={plan.CanParallelEdit} selected={pendingEditUuid ?? "-"}");
            });
        }
        finally
        {
            // The cache is cleared only if it still holds this task, so a newer task started
            // meanwhile stays available. The next load then queries fresh metadata.
            ClearProgramListDataPreloadIfSame(initMetaTask);
        }
    }

    /// <summary>
    /// Opens the bound program's full data in the editor. The generation is checked before and
    /// after the database wait, and again on the UI thread, because a newer load can start at any
    /// of these points.
    /// </summary>
    private async Task RunDeviceSwitchEditTrackAsync(
        string snTag,
        string snAtStart,
        string editUuid,
        int generation,
        Task<PlayListData> parallelEditDataTask)
    {
        if (generation != Volatile.Read(ref _editLoadGeneration))
        {
            return;
        }

        var result = await parallelEditDataTask.ConfigureAwait(false);
        NLogHelper.LogInfo(LogModuleType.Program,
            $"[PerfTiming] LocalProgramList LoadPlayListFromDB phase=editDbLoad hasData={result != null} uuid={editUuid} sn={snTag}");
        if (result == null)
        {
            return;
        }

        if (generation != Volatile.Read(ref _editLoadGeneration))
        {
            return;
        }

        // If the HTML editor gate reports unsaved content that could not be persisted, the switch
        // is cancelled and the current program stays open.
        var persistGate = EnsureHtmlEditorPersistedBeforeProgramSwitch;
        if (persistGate != null && !await persistGate().ConfigureAwait(true))
        {
            NLogHelper.LogWarn(LogModuleType.HtmEditorRedAlert,
                $"切换节目被 HTML Persist 门禁阻止 uuid={editUuid}（dirty 未落盘，保持当前节目）");
            return;
        }

        await UiDispatcherProvider.InvokeAsync(() =>
        {
            // Both the SN and the generation may have changed between the gate and this dispatch,
            // so both are checked on the UI thread before loading.
            if (!string.Equals(snAtStart, DeviceModel?.Sn, StringComparison.Ordinal))
            {
                return;
            }

            if (generation != _editLoadGeneration)
            {
                return;
            }

            LoadEditPageAsync(result, SceneDataChanged, 0, null);
            NLogHelper.LogInfo(LogModuleType.Program,
                $"[PerfTiming] LocalProgramList LoadPlayListFromDB phase=editUi uuid={editUuid} sn={snTag}");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// 从列表 + 绑定表构造列表里要展示并用于随机选中的数据。
    /// 有绑定：仅 [绑定节目, 其余列表]；无绑定 / Uuid 无效：全量 [其余列表]，不再插「低分辨率编辑节目」行。
    /// </summary>
    private static RelatedLoadPlan BuildRelatedLoadPlan(
        IReadOnlyList<ProgramModel> metaList,
        DeviceRelatedProgramsEntity related)
    {
        // Returns one of two plans. The bound plan is used only when the bound id appears in
        // metaList. A missing relation, a blank id, or an id not in the list all give the
        // full-list plan.
        if (related != null && !string.IsNullOrWhiteSpace(related.ProgramId))
        {
            if (metaList.Any(x => x.Uuid == related.ProgramId))
            {
                // 已绑定且节目在列表里：/programList 只返回绑定节目的 meta，body 可作本页切换的初始 PlayListData
                return new RelatedLoadPlan(true, related.ProgramId, false, true);
            }

            // 数据有 row 但 Uuid 非本播放盒列表可选项：全量列表并选首项，不能沿用「仅绑定 id」的 body 当作首屏
            return new RelatedLoadPlan(false, null, true, false);
        }

        return new RelatedLoadPlan(false, null, true, false);
    }

    private static List<ProgramModel> PrepareDisplayListForBind(
        List<ProgramModel> source,
        RelatedLoadPlan plan)
    {
        // The list itself is copied, so reordering leaves source unchanged. The ProgramModel
        // instances are shared, however, and every one has its related flag reset.
        var list = source.ToList();
        foreach (var m in list)
        {
            m.IsRelatedPrograms = false;
        }

        if (!plan.PinRelatedToTop || string.IsNullOrEmpty(plan.PinUuid))
        {
            return list;
        }

        // Example: for [A, B, C] with C pinned, idx is 2, C is flagged and moved, giving [C, A,
        // B]. A pinned item already at index 0 is only flagged.
        var idx = list.FindIndex(x => x.Uuid == plan.PinUuid);
        if (idx < 0)
        {
            return list;
        }

        list[idx].IsRelatedPrograms = true;
        if (idx > 0)
        {
            var item = list[idx];
            list.RemoveAt(idx);
            list.Insert(0, item);
        }

        return list;
    }

    /// <summary>
    /// Returns true only when the device SN is non-empty, matches the SN of the last completed list
    /// load, and PlayLists is non-empty. Any other case forces a reload.
    /// </summary>
    private bool ShouldSkipProgramListReloadForCurrentDevice()
    {
        var sn = _deviceModel?.Sn;
        if (string.IsNullOrEmpty(sn) || !string.Equals(sn, _lastLoadedProgramListSn, StringComparison.Ordinal))
        {
            return false;
        }

        if (PlayLists == null || PlayLists.Count == 0)
        {
            return false;
        }

        NLogHelper.LogInfo(LogModuleType.Program,
            $"[PerfTiming] LocalProgramList skip LoadPlayListFromDB sn={sn} reason=alreadyLoadedForDevice");
        return true;
    }

    /// <summary>
    /// 加载播放列表元数据（主表，不含 FileReferences/CurrentScene/CanvasSettings）
    /// </summary>
    private List<ProgramModel> InitPlayLists(ProgramType programType)
    {
        var dbSw = System.Diagnostics.Stopwatch.StartNew();
        List<PlayListData> dataList = GetPlayListMetaFromDB(programType);
        dbSw.Stop();
        NLogHelper.LogInfo(LogModuleType.Program,
            $"[PerfTiming] LocalProgramList InitPlayLists segment=queryMetaList count={dataList?.Count ?? 0} elapsedMs={dbSw.ElapsedMilliseconds} sn={DeviceModel?.Sn ?? "-"}");

        var convertSw = System.Diagnostics.Stopwatch.StartNew();
        List<ProgramModel> list = ProgramModelsByDB(dataList);
        convertSw.Stop();
        NLogHelper.LogInfo(LogModuleType.Program,
            $"[PerfTiming] LocalProgramList InitPlayLists segment=convertProgramModels count={list.Count} elapsedMs={convertSw.ElapsedMilliseconds} sn={DeviceModel?.Sn ?? "-"}");
        return list;
    }

    /// <summary>
    /// 后台预热节目列表元数据（该轮 LoadPlayListFromDB 会复用此任务结果）
    /// </summary>
    protected void PreloadProgramListDataCore(ProgramType programType)
    {
        // The task is started and left in the cache, so LoadPlayListFromDB for the same program
        // type awaits it instead of querying again.
        GetOrStartProgramListDataLoadTask(programType);
    }

    /// <summary>
    /// A cached task is reused while it is not canceled or faulted and its type matches, including
    /// after it has completed. A different type replaces the cached reference, but the old task is
    /// not cancelled.
    /// </summary>
    private Task<List<ProgramModel>> GetOrStartProgramListDataLoadTask(ProgramType programType)
    {
        lock (_programListDataLoadLock)
        {
            if (_programListDataLoadTask is { IsCanceled: false, IsFaulted: false }
                && _programListDataLoadProgramType == programType)
            {
                return _programListDataLoadTask;
            }

            _programListDataLoadProgramType = programType;
            _programListDataLoadTask = BackgroundTaskQueue.Instance.RunAsync(
                _ => InitPlayLists(programType));
            return _programListDataLoadTask;
        }
    }

    /// <summary>
    /// Compares by reference under the lock, so clearing a finished load never removes a task
    /// started for a newer request.
    /// </summary>
    private void ClearProgramListDataPreloadIfSame(Task<List<ProgramModel>> loadTask)
    {
        lock (_programListDataLoadLock)
        {
            if (!ReferenceEquals(_programListDataLoadTask, loadTask))
            {
                return;
            }

            _programListDataLoadTask = null;
            _programListDataLoadProgramType = null;
        }
    }

    /// <summary>
    /// 更改编辑状态
    /// </summary>
    public Action<PlayListData, Action, int, Guid?> LoadEditPageAction { get; set; }

    /// <summary>
    /// 刷新左侧节目轻元数据（名称等），不解析完整编辑内容（清除操作防抖路径用）
    /// </summary>
    public Action<PlayListData> UpdatePlayListModelAction { get; set; }

    public Func<Task> OnScreenShot { get; set; }

    public Action<string, string> RenamePlayListNameAction { get; set; }

    /// <summary>
    /// 检测分辨率是否合适
    /// </summary>
    public Action<DeviceModel, PlayListData> CheckResolutionIsAdaptiveAction { get; set; }

    /// <summary>
    /// HTML 编辑内容落盘门禁：列表切换节目前若返回 false 则中止切换（用于 dirty 未落盘时拦截节目切换）。
    /// 由具体控件（如 EditProgramUC）注入实现。
    /// </summary>
    public Func<Task<bool>> EnsureHtmlEditorPersistedBeforeProgramSwitch { get; set; }

    /// <summary>
    /// 打开「导出节目」窗口前的全局节目列表落盘门禁（可与列表切节目使用同一绑定）。
    /// </summary>
    public Func<Task<bool>> EnsureHtmlEditorPersistedBeforeExport { get; set; }
}
