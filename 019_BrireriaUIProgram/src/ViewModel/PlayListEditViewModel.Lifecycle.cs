/*
 * Runs the playlist editor's post-publish countdown, publish-button and toolbar state, load and
 * unload wiring, the playlist surface used by the AI beautify and resize features, and
 * device-program association updates. A DispatcherTimer counts Countdown down from 5 and then
 * restores the scene toolbar, while publish task events recompute whether this program has a
 * running task. The PlayListModel setter is the main entry for a new program: it normalizes legacy
 * aspect-ratio flags, resets the bottom tab unless suppressed, re-binds any import-from-device
 * task, rechecks super-wide status and raises PlayListContextChanged. Import task completion
 * reloads the canvas at scene 0.
 */
using System;
using System.Media;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using BLL.Program;
using Base.MessageCenter;
using Config;
using Microsoft.Win32;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Common.View;
using Brireria.UI.Program.View;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        #region 定时器相关方法

        /// <summary>
        /// 开始倒计时
        /// </summary>
        private void StartCountdown()
        {
            // Clears any earlier timer first, so a second call cannot leave two timers ticking and
            // decrementing Countdown twice per second.
            StopAndDisposeTimer();
            Countdown = 5;
            NLogHelper.LogDebug(LogModuleType.Default, "计时器：开始启动倒计时流程");

            // Ticks are dispatched on the dispatcher of the thread that calls this method, so
            // property changes from Timer_Tick are raised on that thread.
            _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromSeconds(1),
            };

            _timer.Tick += Timer_Tick;

            // 获取本地化字符串并提取数字及周围内容
            string countdownString = GetLocalizedCountdownString();
            // The localized text is split around its number so that the changing Countdown value
            // can be placed between BeforeCountdown and AfterCountdown.
            var countdownResult = ExtractNumberAndSurroundingStrings(countdownString);

            // 存储数字前后的部分
            BeforeCountdown = countdownResult.BeforeNumber;
            AfterCountdown = countdownResult.AfterNumber;
            NLogHelper.LogDebug(LogModuleType.Default, $"计时器：提取倒计时字符串结果 - 数字前: '{countdownResult.BeforeNumber}', 数字后: '{countdownResult.AfterNumber}'");

            // Started only after Countdown and both text parts are set, so the first tick sees
            // complete state.
            _timer.Start();
            NLogHelper.LogDebug(LogModuleType.Default, $"计时器：已成功启动，开始倒计时，初始值：{Countdown}");
        }

        /// <summary>
        /// 停止并释放计时器
        /// </summary>
        private void StopAndDisposeTimer()
        {
            // Null means no countdown is active; calling this again after a stop only logs.
            if (_timer != null)
            {
                NLogHelper.LogDebug(LogModuleType.Default, $"计时器：StopAndDisposeTimer 被调用，当前倒计时值: {Countdown}");

                _timer.Stop();
                // Detaching the handler drops the timer's reference to this view model before the
                // field is cleared.
                _timer.Tick -= Timer_Tick;
                // A null field makes Timer_Tick ignore any tick that was already queued before the
                // stop.
                _timer = null;
                NLogHelper.LogDebug(LogModuleType.Default, "计时器：已释放定时器资源，设置为 null");
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.Default, "计时器：StopAndDisposeTimer 被调用，但定时器为 null，无需处理");
            }
        }

        /// <summary>
        /// 计时器间隔触发的事件
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            DateTime tickStartTime = DateTime.Now;
            NLogHelper.LogDebug(LogModuleType.Default, $"计时器：Tick 事件触发，当前倒计时值: {Countdown}，时间戳: {tickStartTime:HH:mm:ss.ffff}");

            // Rejects a tick that arrives after StopAndDisposeTimer or while the timer is
            // disabled.
            if (_timer == null || !_timer.IsEnabled)
            {
                return;
            }

            // The text is extracted again on every tick, so the parts follow whatever
            // GetLocalizedCountdownString returns at that moment.
            string countdownString = GetLocalizedCountdownString();
            var countdownResult = ExtractNumberAndSurroundingStrings(countdownString);
            // Trace from the start value 5: ticks one to five give 4, 3, 2, 1, 0, and the sixth
            // tick takes the else branch, so the toolbar returns about six seconds after
            // StartCountdown.
            if (Countdown > 0)
            {
                Countdown--;
                BeforeCountdown = countdownResult.BeforeNumber;
                AfterCountdown = countdownResult.AfterNumber;

                double elapsedMs = (DateTime.Now - tickStartTime).TotalMilliseconds;
                NLogHelper.LogDebug(LogModuleType.Default, $"计时器：倒计时减 1，当前值: {Countdown}，更新显示 - BeforeCountdown: '{BeforeCountdown}', AfterCountdown: '{AfterCountdown}'，Tick执行耗时: {elapsedMs:F2}ms");
            }
            else
            {
                double elapsedMs = (DateTime.Now - tickStartTime).TotalMilliseconds;
                NLogHelper.LogDebug(LogModuleType.Default, $"计时器：倒计时已归零，准备停止定时器并恢复工具栏显示，Tick执行耗时: {elapsedMs:F2}ms");
                // At zero, the timer is released, the success banner is hidden and the scene
                // toolbar is shown again.
                StopAndDisposeTimer();
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = true;
                NLogHelper.LogDebug(LogModuleType.Default, "计时器：已恢复工具栏显示，倒计时流程完成");
            }
        }

        private void OnTaskStatusChanged(object sender, TaskStatusChangedEventArgs e)
        {
            // Any task status change triggers a full recomputation over all tasks, not only the
            // task that changed.
            UpdateTaskRunningVisibility();
        }

        /// <summary>
        /// 更新任务运行状态可见性
        /// </summary>
        private void UpdateTaskRunningVisibility()
        {
            var tasks = PublichTaskManager.GetInstance().GetAllTasks();
            // Tasks are matched by name against the current program. Only tasks whose status is
            // neither Started nor Waiting, and that have not ended, count as running. With no
            // program loaded, the name is compared with null.
            IsShowTaskRunning = tasks.Any(t => t.TaskName == PlayListModel?.Name && (t.TaskStatus != CustomTaskStatus.Started && t.TaskStatus != CustomTaskStatus.Waiting) && t.TaskStatus != CustomTaskStatus.Completed && t.TaskStatus != CustomTaskStatus.Failed);

            // 任务执行中
            if (IsShowTaskRunning)
            {
                // While a task runs, every status banner and the toolbar are hidden and both
                // publish buttons are disabled; the return skips the re-enable below.
                IsShowTaskError = false;
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = false;
                IsPublishButtonEnabled = false;
                IsBatchPublishButtonEnabled = false;
                return;
            }

            // With no running task, the error and success banners are cleared, which also hides a
            // success banner whose countdown may still be running. In the end the toolbar is shown
            // and both publish buttons are enabled.
            IsShowTaskError = false;
            IsShowTaskSuccess = false;
            IsShowSenceToolBar = false;

            IsShowSenceToolBar = true;
            IsPublishButtonEnabled = true;
            IsBatchPublishButtonEnabled = true;
        }
        #endregion

        #region 生命周期与消息

        public override void OnLoaded()
        {
            // Deferred initialization runs before base.OnLoaded, so base logic and the steps below
            // see initialized state.
            EnsureDeferredViewModelInitialization();
            base.OnLoaded();
            SelectDefaultBottomTab();
            AiResize.AttachUi();
            SyncAiBeautifyOverlayToCurrentPage();
            // Removing the handler before adding it keeps a single subscription when the view is
            // loaded more than once.
            PublichTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            PublichTaskManager.GetInstance().TaskStatusChanged += OnTaskStatusChanged;
            NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] PlayListEditVM.OnLoaded hash={GetHashCode()} sn={DeviceModel?.Sn ?? "-"}");
        }

        /// <summary>
        /// Everything before the await runs synchronously, so tracking context, AI UI, the task
        /// listener and the agent window are released before the screenshot runs; the final log
        /// line runs only after OnScreenShot completes.
        /// </summary>
        public override async void OnUnLoad()
        {
            ProgramEditTrackingHelper.ClearProgramContext();
            AiCreationTrackingHelper.ClearProgramContext();
            AiResize.DetachUi();
            _aiBeautifyEntry?.Dispose();
            // Nulled after disposal so the entry is not disposed twice and later null-conditional
            // uses become no-ops.
            _aiBeautifyEntry = null;
            base.OnUnLoad();
            PublichTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            if (aiAgentWindow != null)
            {
                aiAgentWindow.Close();
            }
            await OnScreenShot();
            NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] PlayListEditVM.OnUnLoad hash={GetHashCode()} sn={DeviceModel?.Sn ?? "-"}");
        }

        ~PlayListEditViewModel()
        {
            // A finalizer runs only once the object is unreachable; while the PublichTaskManager
            // singleton still holds OnTaskStatusChanged, this object stays reachable, so removal
            // in OnUnLoad is what lets it be collected.
            PublichTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            MessageCenter.Instance.Unsubscribe("Program_PublishBtnIsEnableMessage", OnPublishBtnIsEnableAction);
            MessageCenter.Instance.Unsubscribe("Program_BatchPublishBtnIsEnableMessage", OnBatchPublishBtnIsEnableAction);
            MessageCenter.Instance.Unsubscribe("DeviceReadProgram", OnDeviceReadProgram);
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged);
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskGroupProgressChanged", OnTaskCenter_TaskGroupProgressChanged);
            MessageCenter.Instance.Unsubscribe("TaskCenterRetryMessage", OnTaskCenter_RetryMessageChanged);
            MessageCenter.Instance.Unsubscribe("DeviceScreenResolutionChanged", OnDeviceScreenResolutionChanged);
            MessageCenter.Instance.Unsubscribe("Program_MediaImported", OnProgramMediaImportedAction);
        }

        private void OnProgramMediaImportedAction(object sender, MessageEventArgs message)
        {
            // Only a positive int payload is tracked as an import; zero, negative or non-int data
            // is ignored.
            if (message.Data is int importedCount && importedCount > 0)
            {
                TrackMediaEdit(MediaTypeManagerOperationType.Import, "", "");
            }
        }

        private void OnDeviceReadProgram(object sender, MessageEventArgs message)
        {
            if (message.Data is PlayListData playList)
            {
                // The read is tracked before assignment; the assignment goes through the
                // PlayListModel setter with all of its side effects.
                TrackProgramManagement(ProgramManagementOperationType.ReadFromDevice, playList.Name, true, "");
                PlayListModel = playList;
            }
        }

        private void OnPublishBtnIsEnableAction(object sender, MessageEventArgs message)
        {
            if (message.Data is bool isEnabled)
            {
                // While a task runs, incoming enable messages are dropped, and
                // UpdateTaskRunningVisibility re-enables the button once no task is running.
                if (!IsShowTaskRunning)
                {
                    IsPublishButtonEnabled = isEnabled;
                }
            }
        }

        private void OnBatchPublishBtnIsEnableAction(object sender, MessageEventArgs message)
        {
            if (message.Data is bool isEnabled)
            {
                // Same rule as the single publish button: ignored while a task runs.
                if (!IsShowTaskRunning)
                {
                    IsBatchPublishButtonEnabled = isEnabled;
                }
            }
        }

        #endregion

        #region IPlayListCanvasHost（AI 美化 / AI 改尺寸共用）

        /// <summary>
        /// The raw selected index is returned unchecked; CurrentPageHasContent and
        /// RefreshCanvasIfCurrentAsync do their own range checks.
        /// </summary>
        int IPlayListCanvasHost.CurrentSceneIndex => _selectSceneIndex;

        /// <summary>
        /// Math.Round uses banker's rounding by default: a width of 1919.5 gives 1920 and 1918.5
        /// gives 1918. With no playlist the value is 0.
        /// </summary>
        int IPlayListCanvasHost.CanvasWidth => PlayListModel != null ? (int)Math.Round(PlayListModel.Width) : 0;

        int IPlayListCanvasHost.CanvasHeight => PlayListModel != null ? (int)Math.Round(PlayListModel.Height) : 0;

        PlayListData IPlayListCanvasHost.PlayList => PlayListModel;

        /// <summary>
        /// A page has content if it holds widgets directly or any container holds at least one
        /// widget; empty or null containers do not count.
        /// </summary>
        bool IPlayListCanvasHost.CurrentPageHasContent
        {
            get
            {
                if (PlayListModel == null || _selectSceneIndex < 0 || _selectSceneIndex >= PlayListModel.SceneItems.Count)
                {
                    return false;
                }

                var page = PlayListModel.SceneItems[_selectSceneIndex]?.Page;
                if (page == null)
                {
                    return false;
                }

                if (page.Widgets != null && page.Widgets.Count > 0)
                {
                    return true;
                }

                if (page.WidgetContainers == null || page.WidgetContainers.Count == 0)
                {
                    return false;
                }

                foreach (var container in page.WidgetContainers)
                {
                    if (container?.Contents?.Widgets != null && container.Contents.Widgets.Count > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        Task IPlayListCanvasHost.RefreshCanvasIfCurrentAsync(int sceneIndex)
        {
            if (PlayListModel == null)
            {
                return Task.CompletedTask;
            }

            // An out-of-range index falls back to the current selection, so -1 with three scenes
            // reloads the selected scene.
            if (sceneIndex < 0 || sceneIndex >= PlayListModel.SceneItems.Count)
            {
                sceneIndex = _selectSceneIndex;
            }

            // Loading happens synchronously inside this call, so the returned task is already
            // complete.
            LoadParams(PlayListModel, sceneIndex, _sceneDataChanged, _sceneDataQtChanged);
            return Task.CompletedTask;
        }

        bool IPlayListCanvasHost.SavePlayList()
        {
            // Returns UpdatePlayList's result unchanged.
            return UpdatePlayList();
        }

        void IPlayListCanvasHost.NotifyTemplateApplied(int sceneIndex, int designWidth, int designHeight, string templatePolotnoJson)
        {
            // Program size is rounded the same way as CanvasWidth and CanvasHeight, so AiResize
            // compares the template's design size with the values the host reports.
            int programWidth = PlayListModel != null ? (int)Math.Round(PlayListModel.Width) : 0;
            int programHeight = PlayListModel != null ? (int)Math.Round(PlayListModel.Height) : 0;
            AiResize.OnTemplateApplied(sceneIndex, designWidth, designHeight, programWidth, programHeight, templatePolotnoJson);
            // 模板应用后程序切换已处理自动选中逻辑，禁止 LoadParams 触发 OnLoaded 的默认 tab 重置
            _skipBottomTabReset = true;

            // 模板应用会直接修改控件内容，需立即把节目刷新到设备关联记录中
            SyncDeviceRelatedProgramAfterContentChange("模版应用", ignoreLoadGuards: true);
        }

        /// <summary>
        /// 同下（不跳过加载判断）。persistArtwork 表示调用方是否要求同时保存封面图：
        /// 这里只更新设备关联记录，从不写封面，封面由各自的保存流程负责
        /// </summary>
        public void SyncDeviceRelatedProgramAfterContentChange(string reason, bool? persistArtwork) =>
            SyncDeviceRelatedProgramAfterContentChange(reason);

        /// <summary>
        /// Two gates apply: suppression or a missing device or playlist always skips, and the
        /// select, load and error flags plus an in-progress program switch skip only when
        /// ignoreLoadGuards is false.
        /// </summary>
        public void SyncDeviceRelatedProgramAfterContentChange(string reason, bool ignoreLoadGuards = false)
        {
            if (_suppressDeviceRelatedProgramOnSave || DeviceModel == null || PlayListModel == null)
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"{reason}跳过关联更新：suppress={_suppressDeviceRelatedProgramOnSave} " +
                    $"device={DeviceModel?.Sn ?? "-"} pl={PlayListModel?.Uuid ?? "-"}");
                return;
            }

            if (!ignoreLoadGuards
                && (!isSelectRelated || !isLoadRelated || !isErrorRelated || _programSwitchLoadInProgress))
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"{reason}跳过关联更新：select={isSelectRelated} load={isLoadRelated} " +
                    $"error={isErrorRelated} switching={_programSwitchLoadInProgress}");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Program, $"{reason}更新关联关系 Sn={DeviceModel.Sn}, Uuid={PlayListModel.Uuid}");
            // Order matters: the related list is cleared, the current program is moved to the top,
            // and then the association is persisted for this device serial number.
            ClearRelatedProgramsAction?.Invoke();
            TopSelectedRelatedProgramAction?.Invoke(PlayListModel.Uuid);
            NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, PlayListModel.Uuid);
        }

        private void RaisePlayListContextChanged()
        {
            // Raised from the PlayListModel setter once a new program is in place.
            PlayListContextChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler PlayListContextChanged;

        #endregion

        #region 按时长播放

        /// <summary>
        /// 是否支持按时长播放
        /// </summary>
        public bool IsSupportPageDuration
        {
            get => _isSupportPageDuration;
            set
            {
                // Rule conversion and the change notification run only on a real change; assigning
                // the same value does nothing.
                if (_isSupportPageDuration != value)
                {
                    bool oldValue = _isSupportPageDuration;
                    _isSupportPageDuration = value;

                    // 根据 isSupportPageDuration 的变化更新 Rules
                    if (SelectedSceneListItem != null)
                    {
                        string currentRule = SelectedSceneListItem.Rules;

                        // 如果不支持按时长播放，但当前规则是按时长播放，则切换为按次数播放
                        if (!value && Core.Program.Utils.IsDurationRule(currentRule))
                        {
                            // The repeat count is a ceiling division, so the TIMES rule plays at
                            // least as long as the old duration: Duration 10000 ms and
                            // CalculatedDuration 3000 ms give (10000 + 2999) / 3000 = 4. A missing
                            // or zero value leaves it at 1.
                            long oldDuration = SelectedSceneListItem.Duration ?? 0;
                            long calculatedDuration = SelectedSceneListItem.CalculatedDuration ?? 0;
                            long targetTimes = 1;
                            if (oldDuration > 0 && calculatedDuration > 0)
                            {
                                targetTimes = (oldDuration + calculatedDuration - 1) / calculatedDuration;
                                if (targetTimes <= 0) targetTimes = 1;
                            }

                            NLogHelper.LogInfo(LogModuleType.Program, $"播放规则：设备不支持按时长播放(IsSupportPageDuration=false)，页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 从 DURATION 切回 TIMES，" +
                                $"RepeatCount={SelectedSceneListItem.RepeatCount} -> {targetTimes}，Duration={oldDuration}ms，CalculatedDuration={calculatedDuration}ms");
                            // The flag stays true only while RepeatCount, Rules and the save run,
                            // and the finally block clears it even if SaveData throws.
                            _isRulesChanging = true;
                            try
                            {
                                SelectedSceneListItem.RepeatCount = (int)targetTimes;
                                SelectedSceneListItem.Rules = "TIMES";
                                SaveData(atOnce: true);
                            }
                            finally
                            {
                                _isRulesChanging = false;
                            }
                        }
                        // 如果当前有规则，需要根据 isSupportPageDuration 转换规则
                        else if (!string.IsNullOrWhiteSpace(currentRule))
                        {
                            // Any other non-blank rule goes through ConvertRuleForDevice and is
                            // saved only when the conversion changes it.
                            string newRule = Core.Program.Utils.ConvertRuleForDevice(currentRule, value);
                            if (currentRule != newRule)
                            {
                                NLogHelper.LogInfo(LogModuleType.Program, $"播放规则：IsSupportPageDuration从 {oldValue} 变为 {value}，页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 规则已转换: {currentRule} -> {newRule}");
                                SelectedSceneListItem.Rules = newRule;
                                SaveData(atOnce: true);
                            }
                        }
                    }

                    // Raised after any rule rewrite, so listeners see the converted rules.
                    RaisePropertyChanged(nameof(IsSupportPageDuration));
                }
            }
        }

        #endregion

        #region 节目单数据

        /// <summary>
        /// 节目播放列表
        /// </summary>
        public PlayListData PlayListModel
        {
            get => playListModel;
            set
            {
                if (playListModel != value)
                {
                    // In AI beautify editor panel mode, pending editor load attempts are
                    // invalidated before the program changes.
                    if (IsAiBeautifyEditorPanelMode)
                    {
                        InvalidateAiBeautifyEditorLoadAttempts();
                    }

                    // Normalization changes the incoming object before it is stored, so every step
                    // after this and every subscriber sees the adjusted flags.
                    NormalizeAspectRatioForLegacyPrograms(value);

                    playListModel = value;
                    // _skipBottomTabReset is set by NotifyTemplateApplied and is only read here,
                    // not cleared.
                    if (!_skipBottomTabReset)
                    {
                        SelectDefaultBottomTab();
                    }

                    RaisePropertyChanged(nameof(PlayListModel));
                    UpdateImportTask();
                    CheckIsSuperWideProgram(DeviceModel);
                    UpdateContainerSelectedScreenSize();
                    RaisePlayListContextChanged();
                }
                // Runs on every assignment, including the same instance. The drag handler's size
                // is truncated, not rounded, so a width of 1919.7 becomes 1919 here but 1920 in
                // CanvasWidth.
                UpdateLastPosition();
                if (MediumDragHandler != null)
                {
                    MediumDragHandler.ProgramWidth = (int)(PlayListModel?.Width ?? 0);
                    MediumDragHandler.ProgramHeight = (int)(PlayListModel?.Height ?? 0);
                }
            }
        }

        /// <summary>
        /// Every container border lock is turned off. For Image, Video and H5 widgets with an
        /// aspect ratio, a blank DisplayRatio becomes FULL and unlocked, ORIGINAL_SIZE in any case
        /// becomes locked with upper-case text, FULL in any case becomes unlocked, and any other
        /// value is left as it is.
        /// </summary>
        private static void NormalizeAspectRatioForLegacyPrograms(PlayListData playListData)
        {
            if (playListData?.SceneItems == null)
            {
                return;
            }

            foreach (var sceneItem in playListData.SceneItems)
            {
                var widgetContainers = sceneItem?.Page?.WidgetContainers;
                if (widgetContainers == null)
                {
                    continue;
                }

                foreach (var widgetContainer in widgetContainers)
                {
                    if (widgetContainer?.Border?.AspectRatio != null)
                    {
                        widgetContainer.Border.AspectRatio.IsLocked = false;
                    }

                    var widgets = widgetContainer?.Contents?.Widgets;
                    if (widgets == null)
                    {
                        continue;
                    }

                    foreach (var widget in widgets)
                    {
                        // A widget with a null Type or a Type that does not parse as MediaTypeEnum
                        // is left untouched.
                        if (!Enum.TryParse<MediaTypeEnum>(widget?.Type, out var mediaType))
                        {
                            continue;
                        }

                        if (mediaType != MediaTypeEnum.Image && mediaType != MediaTypeEnum.Video && mediaType != MediaTypeEnum.H5)
                        {
                            continue;
                        }

                        // 正式 Polotno 媒体控件统一按“边框铺满”语义存储。
                        if (widget?.Border?.AspectRatio != null)
                        {
                            // Example: "original_size" is rewritten to "ORIGINAL_SIZE" with the
                            // lock on, and "" becomes "FULL" with the lock off.
                            if (string.IsNullOrWhiteSpace(widget.DisplayRatio))
                            {
                                widget.Border.AspectRatio.IsLocked = false;
                                widget.DisplayRatio = "FULL";
                            }
                            else if (string.Equals(widget.DisplayRatio, "ORIGINAL_SIZE", StringComparison.OrdinalIgnoreCase))
                            {
                                widget.Border.AspectRatio.IsLocked = true;
                                widget.DisplayRatio = "ORIGINAL_SIZE";
                            }
                            else if (string.Equals(widget.DisplayRatio, "FULL", StringComparison.OrdinalIgnoreCase))
                            {
                                widget.Border.AspectRatio.IsLocked = false;
                                widget.DisplayRatio = "FULL";
                            }
                        }
                    }
                }
            }
        }

        private void CheckIsSuperWideProgram(DeviceModel deviceModel)
        {
            // With no device or no playlist, the flag keeps its previous value.
            if (deviceModel != null && PlayListModel != null)
            {
                // Super-wide only when the device lacks protocol debugging support and the width
                // exceeds MaxWidth; for example, 4096 against a MaxWidth of 3840 gives true.
                IsSuperWideProgram = !deviceModel.GetIsSupportProtocolDebugging() && PlayListModel.Width > deviceModel.MaxWidth;
            }
        }

        public MediumDragHandler MediumDragHandler
        {
            get => _mediumDragHandler;
            set
            {
                // Notifies even when the same handler is assigned again.
                _mediumDragHandler = value;
                RaisePropertyChanged(nameof(MediumDragHandler));
            }
        }

        public MediumDropHandler MediumDropHandler
        {
            get => mediumDropHandler;
            set
            {
                mediumDropHandler = value;
                RaisePropertyChanged(nameof(MediumDropHandler));
            }
        }

        private void DeviceDropHandler_DataChanged(object sender, EventArgs e)
        {
            // After a drop, audio items are renumbered, then saved immediately, and only then is
            // AI resize told that the canvas changed.
            UpdateIndex();
            SaveData(true);
            AiResize.OnCanvasEdited();
        }

        private void UpdateIndex()
        {
            // Returns early when nothing is selected or the page has no audio list.
            var audioCollection = SelectedSceneListItem?.Page.Border.AudioListData;
            if (audioCollection == null)
            {
                return;
            }
            // Numbering is 1-based in list order, so three audio entries get indexes 1, 2 and 3.
            int index = 1;
            foreach (var audioInfo in audioCollection.audioList)
            {
                audioInfo.Index = index++;
            }
        }

        public int MouseSeletedCount { get; set; } = 0;

        /// <summary>
        /// 是否是超宽节目
        /// </summary>
        public bool IsSuperWideProgram
        {
            get => _isSuperWideProgram;
            set
            {
                _isSuperWideProgram = value;
                RaisePropertyChanged(nameof(IsSuperWideProgram));
            }
        }

        #endregion

        #region 导入节目
        /// <summary>
        /// 是否导入中
        /// </summary>
        public bool Importing
        {
            get => _importing;
            set
            {
                _importing = value;
                RaisePropertyChanged(nameof(Importing));
            }
        }
        private void UpdateImportTask()
        {
            // The handler is detached from the previous task first, so a program switch stops
            // updates from the old program's import.
            if (ImportTask != null)
            {
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTaskEventHandler(ImportTask.TaskId, OnTaskChangedHandler);
            }

            // The task is looked up by program Uuid, which is null when no playlist is loaded.
            var task = NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.FindTask(PlayListModel?.Uuid);
            // A task that finished while the editor showed another program is cleaned up here, and
            // success is reported now.
            if (task != null && task.Status == ProgramImportFromDeviceTaskStatus.Completed)
            {
                ImportTask = null;
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(task);
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Program_Import_Success"), PlayListModel?.Name ?? ""));
                Importing = false;
                return;
            }
            ImportTask = task;
            if (task != null)
            {
                // Removing before adding keeps one handler per task when this runs several times
                // for the same program.
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTaskEventHandler(task.TaskId, OnTaskChangedHandler);
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.AddTaskEventHandler(task.TaskId, OnTaskChangedHandler);
            }
            // A task in any state other than Completed, including Fail, keeps Importing true.
            Importing = task != null && task.Status != ProgramImportFromDeviceTaskStatus.Completed;
        }
        private void OnTaskChangedHandler(object sender, ProgramImportFromDeviceTask e)
        {
            if (e.Status == ProgramImportFromDeviceTaskStatus.Completed)
            {
                ImportTask = null;
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(e);
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Program_Import_Success"), PlayListModel?.Name ?? ""));
                Importing = false;
                // The canvas reloads at scene 0 only when the finished import belongs to the
                // program on screen; otherwise only the cleanup and result message run.
                if (PlayListModel?.Uuid == e.ProgramListData?.Uuid)
                {
                    LoadParams(PlayListModel, 0, null, InitQtAction);
                }
            }
            else if (e.Status == ProgramImportFromDeviceTaskStatus.Fail)
            {
                // A failed task is kept so that ImportFailMessage can read its details; any other
                // status is ignored.
                ImportTask = e;
                RaisePropertyChanged(nameof(ImportFailMessage));
            }
        }
        #endregion

    }
}
