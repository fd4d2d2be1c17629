/*
 * Loads a playlist into the editor view model in three stages: request, capture and apply.
 * LoadParams checks the input, takes a new number from the shared _programLoadSequence counter and
 * hands the request to _loadParamsDebouncer. The debounced callback runs LoadParamsAsync. Under
 * _loadParamsLock it may first save a screenshot of the scene being left, then, if no newer
 * request has taken a higher number, calls LoadParamsImpl. LoadParamsImpl swaps in the stored copy
 * of the playlist, initializes the chosen scene and refreshes the page list and AI beautify state.
 * isLoadRelated and _programSwitchLoadInProgress mark whether the newest load is still running.
 */
using Config;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Helper;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.UI.Program.ViewModel
{

    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, Brireria.UI.Program.Interfaces.IPlayListCanvasHost, Brireria.UI.Program.Interfaces.IAiOverlayHost, Brireria.UI.Program.AiBeautify.Editor.IAiBeautifyPageDurationSource
    {
        #region 参数加载

        /// <summary>
        /// Returns before any loading happens, because the work runs later inside the debounced
        /// callback. The index is only checked against a non-empty scene list: with 0 scenes and
        /// index 3 the call goes ahead, while with 2 scenes and index 2 it returns early.
        /// </summary>
        public void LoadParams(PlayListData data, int index, Action action = null, Action sceneDataQtChanged = null)
        {
            // Cleared at the start of every call and set back to true only in the callback's
            // finally block, and only when that request is still the newest one.
            isLoadRelated = false;
            this.HideTextEdit();
            if (data == null || (data.SceneItems.Count != 0 && index >= data.SceneItems.Count))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"[PerfTiming] PlayListEditVM LoadParams earlyReturn invalidData index={index} hasData={data != null}");
                NLogHelper.LogInfo(LogModuleType.Program, "LoadParams data is null or index is out of range");
                // On invalid input, pending debounced work is dropped and the counter is bumped. A
                // load already waiting or running then sees a higher number, treats itself as
                // stale and skips LoadParamsImpl before the model is cleared.
                _loadParamsDebouncer.Clear();
                Interlocked.Increment(ref _programLoadSequence);
                _programSwitchLoadInProgress = false;
                this.PlayListModel = null;
                return;
            }

            _programSwitchLoadInProgress = true;
            // Increment returns the new value, which becomes this request's id. If the counter was
            // 4, this request is 5, and any later call (valid or not) raises it to 6, making
            // request 5 stale.
            var myLoadSequence = Interlocked.Increment(ref _programLoadSequence);
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"[PerfTiming] PlayListEditVM LoadParams begin uuid={data.Uuid} index={index} loadSeq={myLoadSequence}");
            CanvasBlankDiagLog.Info(LogModuleType.Program,
              $"LoadParams.enter loadSeq={myLoadSequence} target={data.Uuid} {data.Width}x{data.Height} " +
              $"current={PlayListModel?.Uuid ?? "-"} {(PlayListModel != null ? $"{PlayListModel.Width}x{PlayListModel.Height}" : "-")} " +
              $"device={(DeviceModel != null ? $"{DeviceModel.Width}x{DeviceModel.Height}" : "-")} " +
              $"stack={CanvasBlankDiagLog.SafeShortStack(6)}");
            NLogHelper.LogDebug("节目测试：Debounce 开始");
            // param is the tuple passed as the second argument below. Item1 to Item4 are data,
            // index, action and sceneDataQtChanged, so action arrives in LoadParamsAsync as
            // sceneDataChanged.
            this._loadParamsDebouncer.Debounce(async (param, resultCallback) =>
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, $"[PerfTiming] PlayListEditVM LoadParams debouncerInvoke begin loadSeq={myLoadSequence} uuid={param.Item1?.Uuid ?? "-"}");
                try
                {
                    await this.LoadParamsAsync(param.Item1, param.Item2, myLoadSequence, param.Item3, param.Item4);
                }
                finally
                {
                    // Runs in finally so the debouncer's callback and the settle scheduling still
                    // happen if LoadParamsAsync throws, for example from LoadParamsImpl on the
                    // path outside its own try block.
                    resultCallback();
                    // A superseded request leaves isLoadRelated false, so it stays false until the
                    // newest request finishes here.
                    if (myLoadSequence == Volatile.Read(ref _programLoadSequence))
                    {
                        isLoadRelated = true;
                    }
                    // Called for stale and current requests alike, with this request's own
                    // sequence number.
                    ScheduleProgramSwitchLoadSettled(myLoadSequence);
                    NLogHelper.LogInfo(LogModuleType.AiBeautify, $"[PerfTiming] PlayListEditVM LoadParams end loadSeq={myLoadSequence} uuid={param.Item1?.Uuid ?? "-"}");
                    NLogHelper.LogDebug("节目测试：LoadParamsAsync 完成");
                }
            }, new ValueTuple<PlayListData, int, Action, Action>(data, index, action, sceneDataQtChanged),false);
            NLogHelper.LogDebug(LogModuleType.Program, "节目测试：Debounce 完成");
        }

        /// <summary>
        /// Chooses one of three paths. The fast path and the slow path are possible only when a
        /// scene is selected, a screenshot action is set and a playlist is already loaded.
        /// Otherwise, or when no capture scene resolves, control reaches the no-thumbnail path
        /// after the lock is released. Each path checks staleness against the shared counter before
        /// calling LoadParamsImpl.
        /// </summary>
        public async Task LoadParamsAsync(PlayListData data, int index, int loadSequence, Action sceneDataChanged = null, Action sceneDataQtChanged = null)
        {
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"[PerfTiming] PlayListEditVM LoadParamsAsync begin loadSeq={loadSequence} uuid={data?.Uuid ?? "-"} index={index}");
            try
            {
                // Serializes the thumbnail decision between concurrent loads. The lock is released
                // in the finally block, including on the early returns inside the try.
                await _loadParamsLock.WaitAsync();

                DateTime currentInvokeTime = DateTime.UtcNow;
                if (this.SelectedSceneListItem != null && this.ScenePageScreenShotAction != null && this.PlayListModel != null)
                {
                    // With no capture target, nothing is saved and control falls through to the
                    // finally block and then to the no-thumbnail path.
                    if (ResolveThumbnailCaptureScene(index, out _) == null)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program,
                            $"LoadParamsAsync 缩略图跳过：无截图目标 targetIndex={index} _selectSceneIndex={_selectSceneIndex} loadSeq={loadSequence}");
                    }
                    else
                    {
                        // Built from the currently selected scene and the currently loaded
                        // playlist, that is, the program being left, not the incoming data.
                        string thumbnailPath = Config.CommonFolderHelper.GetThumbnailPath(SelectedSceneListItem.Uuid + ".jpg", PlayListModel.Uuid);
                        // _lastInvokeTime is set only when a screenshot is actually taken, so the
                        // 5 second window counts from the last capture. If the last capture was at
                        // 12.0 s and this call is at 15.5 s, 3.5 < 5, and an existing file means
                        // the screenshot is skipped.
                        if ((currentInvokeTime - _lastInvokeTime).TotalSeconds < 5 && FileHelper.IsExistFile(thumbnailPath))
                        {
                            if (!IsStaleProgramLoad(loadSequence, Volatile.Read(ref _programLoadSequence)))
                            {
                                NLogHelper.LogInfo(LogModuleType.Program,
                                    $"LoadParamsAsync 分支=缩略图快路径(≤5s且缩略图已存在) Uuid={data?.Uuid} index={index} loadSeq={loadSequence} 传入data分辨率={data?.Width}x{data?.Height}");
                                CanvasBlankDiagLog.Info(LogModuleType.Program,
                                    $"LoadParamsAsync.impl fastPath stale=false loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"} thumbDirUuid={PlayListModel.Uuid} path={thumbnailPath}");
                                this.LoadParamsImpl(data, index, sceneDataChanged, sceneDataQtChanged);
                            }
                            else
                            {
                                NLogHelper.LogDebug($"节目测试：LoadParamsImpl 已过期（快路径），跳过 request={loadSequence} current={Volatile.Read(ref _programLoadSequence)}");
                                CanvasBlankDiagLog.Info(LogModuleType.Program,
                                    $"LoadParamsAsync.skip fastPath stale=true loadSeq={loadSequence} currentSeq={Volatile.Read(ref _programLoadSequence)} requestUuid={data?.Uuid ?? "-"}");
                            }
                            // Returning here still runs the finally block, which releases the
                            // lock, and skips the no-thumbnail path, whether or not Impl ran.
                            return;
                        }
                        _lastInvokeTime = currentInvokeTime;
                        NLogHelper.LogInfo(LogModuleType.Program,
                            $"LoadParamsAsync 分支=缩略图慢路径(截图+Delay500ms) Uuid={data?.Uuid} index={index} loadSeq={loadSequence} 传入data分辨率={data?.Width}x{data?.Height} path={thumbnailPath}");
                        CanvasBlankDiagLog.Info(LogModuleType.Program,
                            $"LoadParamsAsync.slowPath begin loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"} currentPlayListUuid={PlayListModel.Uuid} thumbDirUuid={PlayListModel.Uuid} path={thumbnailPath}");
                        NLogHelper.LogInfo(LogModuleType.Program, "ScenePageScreenShotAction start:" + thumbnailPath);
                        // The screenshot call and the 500 ms delay both happen while the lock is
                        // held, so other loads queue at WaitAsync during that time.
                        this.ScenePageScreenShotAction(thumbnailPath);//截图
                        await Task.Delay(500);
                        // Newer requests may have arrived during the delay, so staleness is
                        // checked again before applying anything.
                        if (IsStaleProgramLoad(loadSequence, Volatile.Read(ref _programLoadSequence)))
                        {
                            NLogHelper.LogDebug($"节目测试：LoadParamsImpl 已过期（缩略图延迟后），跳过 request={loadSequence} current={Volatile.Read(ref _programLoadSequence)}");
                            CanvasBlankDiagLog.Info(LogModuleType.Program,
                                $"LoadParamsAsync.skip slowPath stale=true loadSeq={loadSequence} currentSeq={Volatile.Read(ref _programLoadSequence)} requestUuid={data?.Uuid ?? "-"}");
                            return;
                        }
                        // 缩略图 Delay 后再次校验：若该节目已被删除，不应再进入 Impl，否则可能加载已不存在的场景
                        if (data != null && NormalSingleton<global::BLL.Program.PlayListService>.Instance.GetPlayListDataByUuid(data.Uuid) == null)
                        {
                            NLogHelper.LogWarn(LogModuleType.Program, $"LoadParamsAsync 缩略图慢路径中止：Delay 后 GetPlayListDataByUuid 为 null Uuid={data.Uuid} loadSeq={loadSequence}");
                            return;
                        }
                        NLogHelper.LogInfo(LogModuleType.Program,
                            $"LoadParamsAsync 分支=缩略图慢路径 Delay 后进入 Impl Uuid={data?.Uuid} loadSeq={loadSequence}");
                        CanvasBlankDiagLog.Info(LogModuleType.Program,
                            $"LoadParamsAsync.impl slowPath stale=false loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"} currentPlayListUuid={PlayListModel?.Uuid ?? "-"}");
                        // On both thumbnail paths, LoadParamsImpl runs while the lock is still
                        // held. On the no-thumbnail path it runs after the lock is released.
                        this.LoadParamsImpl(data, index, sceneDataChanged, sceneDataQtChanged);
                        NLogHelper.LogInfo(LogModuleType.Program, "ScenePageScreenShotAction task await:" + thumbnailPath);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, and execution then continues after the
                // finally block.
                NLogHelper.LogError(LogModuleType.Program, "LoadParamsAsync Exception ", e);
            }
            finally
            {
                this._loadParamsLock.Release();//判断完成了
            }
            // Reached when the thumbnail conditions failed or no capture scene resolved. The
            // staleness check here happens outside the lock.
            if (IsStaleProgramLoad(loadSequence, Volatile.Read(ref _programLoadSequence)))
            {
                NLogHelper.LogDebug($"节目测试：LoadParamsImpl 已过期（无缩略图路径），跳过 request={loadSequence} current={Volatile.Read(ref _programLoadSequence)}");
                CanvasBlankDiagLog.Info(LogModuleType.Program,
                    $"LoadParamsAsync.skip noThumb stale=true loadSeq={loadSequence} currentSeq={Volatile.Read(ref _programLoadSequence)} requestUuid={data?.Uuid ?? "-"}");
                return;
            }
            NLogHelper.LogInfo(LogModuleType.Program,
                $"LoadParamsAsync 分支=无缩略图条件直调Impl Uuid={data?.Uuid} index={index} loadSeq={loadSequence} 传入data分辨率={data?.Width}x{data?.Height}");
            CanvasBlankDiagLog.Info(LogModuleType.Program,
                $"LoadParamsAsync.impl noThumb stale=false loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"}");
            this.LoadParamsImpl(data, index, sceneDataChanged, sceneDataQtChanged);
        }

        /// <summary>
        /// Updates the name only if the uuid matches the loaded playlist; any other uuid is
        /// ignored.
        /// </summary>
        public void LoadPlayListName(string uuid, string name)
        {
            if (this.PlayListModel != null && this.PlayListModel.Uuid == uuid)
            {
                this.PlayListModel.Name = name;
            }
        }

        /// <summary>
        /// Invoked with true just before scene initialization and with false in LoadParamsImpl's
        /// finally block, so every true is followed by a false.
        /// </summary>
        public Action<bool> OnInitPreviewAction { get; set; }

        /// <summary>
        /// Applies a load synchronously. Null data resets the editor; otherwise the method sets
        /// headers, swaps in the stored playlist, initializes the scene at index and refreshes
        /// dependent views.
        /// </summary>
        public void LoadParamsImpl(PlayListData data, int index, Action sceneDataChanged = null, Action sceneDataQtChanged = null)
        {
            // Only "ok" or "dataNull" are ever assigned here, and the value is used in the end
            // logs.
            var loadOutcome = "ok";
            var timingUuid = data?.Uuid ?? "-";
            CanvasBlankDiagLog.Info(LogModuleType.Program,
                $"LoadParamsImpl.begin uuid={timingUuid} {(data != null ? $"{data.Width}x{data.Height}" : "-")} index={index} " +
                $"currentBefore={PlayListModel?.Uuid ?? "-"} {(PlayListModel != null ? $"{PlayListModel.Width}x{PlayListModel.Height}" : "-")}");
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"[PerfTiming] PlayListEditVM LoadParamsImpl begin uuid={timingUuid} index={index}");
            try
            {
                if (data == null)
                {
                    loadOutcome = "dataNull";
                    // A null load clears the model, selection and container, resets the tabs and
                    // disposes all previews. The finally block still runs afterwards.
                    this.PlayListModel = null;
                    this.SelectedSceneListItem = null;
                    this.ContainerSelected = null;
                    this.SelectedTabIndex = DefaultBottomTabIndex;
                    this.SelectedPropertySettingIndex = 0;
                    Brireria.UI.Program.qt.PreviewManager.Instance.DisposeAll();
                    IsUserCustomerLayout = false;
                    this.WidContainerSettingControlViewModel?.UpdatePages(null);
                    RefreshAiCapsuleMode();
                    return;
                }

                // Tab 0 shows the layout header, tab 1 shows the medium header, and any other tab
                // hides both.
                if (this.SelectedTabIndex == 0)
                {
                    this.MediumHeaderVisibility = false;
                    this.LayoutHeaderVisibility = true;
                }
                else if (this.SelectedTabIndex == 1)
                {
                    this.MediumHeaderVisibility = true;
                    this.LayoutHeaderVisibility = false;
                }
                else
                {
                    this.MediumHeaderVisibility = false;
                    this.LayoutHeaderVisibility = false;
                }

                this._selectSceneIndex = index;
                NLogHelper.LogDebug(LogModuleType.Program, $"分辨率闪烁: LoadParamsImpl 加载节目，playListData={(data == null ? "null" : $"{data.Uuid}({data.Width}x{data.Height})")}，DeviceModel={(DeviceModel == null ? "null" : $"{DeviceModel.Sn}({DeviceModel.Width}x{DeviceModel.Height})")}");
                // The passed data is assigned first, so ProgramType and the lookup use it. It is
                // then replaced by the stored copy when one is found.
                this.PlayListModel = data;
                ProgramType = PlayListModel.ProgramType;

                // 库中 latest 优先
                var latestFromDb = NormalSingleton<global::BLL.Program.PlayListService>.Instance.GetPlayListDataByUuid(this.PlayListModel.Uuid);
                if (latestFromDb != null)
                {
                    // The size comparison only chooses a log message; the stored copy wins either
                    // way. With a tolerance of 0.01, 1920 and 1920.005 count as equal.
                    if (Math.Abs(latestFromDb.Width - data.Width) > 0.01 || Math.Abs(latestFromDb.Height - data.Height) > 0.01)
                    {
                        NLogHelper.LogWarn(LogModuleType.Program,
                            $"LoadParamsImpl 合并库数据后分辨率与传入 data 不一致 Uuid={data.Uuid} 传入data={data.Width}x{data.Height} 库latest={latestFromDb.Width}x{latestFromDb.Height}（若先合并后保存，可能为旧库覆盖新分辨率）");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.Program,
                            $"LoadParamsImpl 合并库数据分辨率与传入 data 一致 Uuid={data.Uuid} {data.Width}x{data.Height}");
                    }

                    this.PlayListModel = latestFromDb;
                    ProgramType = PlayListModel.ProgramType;
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "LoadParamsImpl GetPlayListDataByUuid 返回 null，不合并库数据 Uuid=" + data?.Uuid);
                }

                this.AiResize.OnPageChanged(index);
                NLogHelper.LogInfo(LogModuleType.Program, $"LoadParamsImpl 合并后 PlayListModel 分辨率={PlayListModel.Width}x{PlayListModel.Height} 设备={(DeviceModel != null ? $"{DeviceModel.Width}x{DeviceModel.Height}" : "null")}");

                // Callbacks are replaced only when non-null, so callbacks from an earlier load
                // stay in place when none are passed.
                if (sceneDataChanged != null) this._sceneDataChanged = sceneDataChanged;
                if (sceneDataQtChanged != null) this._sceneDataQtChanged = sceneDataQtChanged;

                SceneData curSelectedSceneData = null;
                // A negative or out-of-range index, or an empty scene list, leaves
                // curSelectedSceneData null, and that null is passed to InitSceneData.
                if (this.playListModel != null && index >= 0 && index < this.playListModel.SceneItems.Count)
                {
                    curSelectedSceneData = this.playListModel.SceneItems[index];
                }

                OnInitPreviewAction?.Invoke(true);

                // The flag and the suppression bracket InitSceneData; finally clears them even if
                // initialization throws. The end of suppression is scheduled rather than applied
                // immediately.
                _isSceneInitializing = true;
                this.AiResize.BeginSuppressCanvasEditHide();
                try
                {
                    this.InitSceneData(curSelectedSceneData);
                }
                finally
                {
                    _isSceneInitializing = false;
                    this.AiResize.ScheduleEndSuppressCanvasEditHide();
                }

                this.WidContainerSettingControlViewModel?.UpdatePages(this.PlayListModel);
                // 解决右侧 PagesList 为空的问题：强制预选中当前场景以便下游可见
                if (curSelectedSceneData != null)
                {
                    this.WidContainerSettingControlViewModel?.SetSelectedPage(curSelectedSceneData.Uuid);
                    var selectedPage = this.WidContainerSettingControlViewModel?.SelectedPage;
                    if (selectedPage != null)
                    {
                        // A pending native restore is used up once: it skips this activation and
                        // clears the flag, so the next load activates normally.
                        if (_restoreNativeCanvasPending)
                        {
                            _restoreNativeCanvasPending = false;
                            NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】LoadParams skip activation (restore native pending)");
                        }
                        else
                        {
                            // The task is discarded and not awaited, so LoadParamsImpl continues
                            // while the activation runs.
                            _ = ObserveAiBeautifyPageActivatedAsync(selectedPage);
                        }
                    }
                }

                if (SelectedSceneListItem != null)
                {
                    var pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                    var pageUuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                    var oldDuration = SelectedSceneListItem?.Duration;
                    var oldCalculatedDuration = SelectedSceneListItem?.CalculatedDuration;
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"播放时长：初始化场景 - 页面: {pageName} (UUID: {pageUuid}), " +
                        $"当前Duration: {oldDuration}ms, 当前CalculatedDuration: {oldCalculatedDuration}ms");

                    // 从数据库场景载入时仅重算时长；
                    // 不可调用 DurationSwitchUI（会连带触发场景切换等副作用）
                    Core.Program.Utils.RecalculatePageDurationCalcOnly(
                        this.SelectedSceneListItem,
                        ProgramType.IsJtProgram());

                    // 初始化缩略图名称
                    if (SelectedSceneListItem.Thumbnail != $"{SelectedSceneListItem.Uuid}.jpg")
                    {
                        SelectedSceneListItem.Thumbnail = $"{SelectedSceneListItem.Uuid}.jpg";
                        SelectedSceneListItem.Thumbpath = Config.CommonFolderHelper.GetThumbnailPath(SelectedSceneListItem.Thumbnail, PlayListModel.Uuid);
                    }
                }

                // These refreshes run after the model, selection and page list are final, so they
                // read the newly loaded state.
                UpdateJtProgramProtocol();
                UpdateTaskRunningVisibility();
                IsUserCustomerLayout = false;
                RaisePropertyChanged("ClearIsEnabled");
                SyncAiBeautifyOverlayToCurrentPage();
                RefreshAiCapsuleMode();
                RefreshAiBeautifiedCanvas();
            }
            finally
            {
                // Runs on every exit, including the null-data reset and exceptions, so the
                // bottom-tab skip flag is always cleared and the preview is told initialization
                // ended.
                _skipBottomTabReset = false;
                OnInitPreviewAction?.Invoke(false);
                // The end log prefers the playlist actually applied, falls back to the requested
                // uuid, then to "-".
                var endUuid = PlayListModel?.Uuid ?? data?.Uuid ?? "-";
                NLogHelper.LogInfo(LogModuleType.AiBeautify,
                    $"[PerfTiming] PlayListEditVM LoadParamsImpl end outcome={loadOutcome} uuid={endUuid} index={index}");
                CanvasBlankDiagLog.Info(LogModuleType.Program,
                    $"LoadParamsImpl.end outcome={loadOutcome} uuid={endUuid} {(PlayListModel != null ? $"{PlayListModel.Width}x{PlayListModel.Height}" : "-")} index={index}");
            }
        }

        /// <summary>
        /// Forwards to InitSceneDataImpl, with previews added unless addPreview is false.
        /// </summary>
        private void InitSceneData(SceneData scData, bool addPreview = true)
        {
            this.InitSceneDataImpl(scData, addPreview);
        }
        #endregion
    }
}
