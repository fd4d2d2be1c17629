/*
 * Keeps the debug page's log download buttons and its 4G log record button in step with the shared
 * download task manager. The task-status event and the message-center notice both lead to
 * UpdateTaskRunningVisibility. That method takes one snapshot of all tasks and matches them by
 * localized task name, the current device SN and DownLoad type, then sets the enable flags. The
 * property setters below re-announce the derived properties that depend on those flags, such as
 * IsSystemLogDownloadEnabled and IsToggleFourGLogRecordEnabled. The 4G part also ends the
 * recording state, through _isRecordingFourGLog, the countdown text and _currentFourGLogTaskId,
 * once a task has moved on to downloading or has finished.
 */
using Base.MessageCenter;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Helper = Brireria.Base.Utils.Helper;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 调试页面的ViewModel
    /// </summary>
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 释放对象时避免内存溢出
        /// </summary>
        public override async void OnUnLoad()
        {
            // DownloadTaskManager is reached through GetInstance, so its event would keep a
            // reference to this view model and keep refreshing it after unload; removing the
            // handler and stopping the countdown timer here ends both.
            base.OnUnLoad();
            // 取消订阅任务状态变更事件
            DownloadTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            
            // 释放倒计时定时器
            StopFourGLogCountdownTimer();
        }

        /// <summary>
        /// 任务状态变更事件处理
        /// </summary>
        private void OnTaskStatusChanged(object sender, TaskStatusChangedEventArgs e)
        {
            // Both handlers ignore their arguments and rebuild every flag from a fresh task list,
            // so it does not matter which task changed.
            UpdateTaskRunningVisibility();
        }

        /// <summary>
        /// 任务状态变更消息处理
        /// </summary>
        private void OnTaskCenter_TaskStatusChanged(object sender, MessageEventArgs message)
        {
            // The message-center route runs the same full refresh as the event handler above.
            UpdateTaskRunningVisibility();
        }

        /// <summary>
        /// 根据下载任务状态更新各项下载按钮及录制按钮的显示状态
        /// </summary>
        private void UpdateTaskRunningVisibility()
        {
                // Without a device there is no SN to match, so every flag keeps its previous value
                // and the final binding refresh is skipped as well.
                if (CurrentDeviceModel == null) return;

                // 一次性拿到任务列表快照
                var allTasks = DownloadTaskManager.GetInstance().GetAllTasks();

                // 系统日志下载按钮状态：同一设备正在进行 SystemLog 类型的任务时禁用
                IsDownLoadSysLog = !allTasks.Any(t => t.TaskName == Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_SystemLog") &&
                                                t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskStatus != CustomTaskStatus.Completed &&
                                                t.TaskStatus != CustomTaskStatus.Failed &&
                                                t.TaskType == TaskType.DownLoad);

                // 运行日志下载按钮状态
                IsDownLoadRunningLog = !allTasks.Any(t => t.TaskName == Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_RunningLog") &&
                                                t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskStatus != CustomTaskStatus.Completed &&
                                                t.TaskStatus != CustomTaskStatus.Failed &&
                                                t.TaskType == TaskType.DownLoad);

                // Viplex日志下载按钮状态
                IsDownLoadViplexLog = !allTasks.Any(t => t.TaskName == Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_ViplexLog") &&
                                                t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskStatus != CustomTaskStatus.Completed &&
                                                t.TaskStatus != CustomTaskStatus.Failed &&
                                                t.TaskType == TaskType.DownLoad);

                // 节目协议下载按钮状态：同一设备正在进行 ProgramProtocol 类型的任务时禁用
                var hasRunningProgramProtocol = allTasks.Any(t => t.TaskName == (Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_ProgramProtocol") ?? "节目协议") &&
                                                t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskStatus != CustomTaskStatus.Completed &&
                                                t.TaskStatus != CustomTaskStatus.Failed &&
                                                t.TaskType == TaskType.DownLoad);
                // A task counts as running for any status other than Completed or Failed. A Failed
                // task for this SN therefore leaves the button enabled, and a pending task for
                // another SN never disables it. When the resource lookup returns null, the literal
                // name is used instead.
                IsDownLoadProgramProtocol = !hasRunningProgramProtocol;

                // 自检报告下载按钮状态：同一设备正在进行 SelfCheckReport 类型的任务时禁用
                var hasRunningSelfCheckReport = allTasks.Any(t => t.TaskName == (Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_SelfCheckReport") ?? "自检报告") &&
                                                t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskStatus != CustomTaskStatus.Completed &&
                                                t.TaskStatus != CustomTaskStatus.Failed &&
                                                t.TaskType == TaskType.DownLoad);
                // Uses the same running rule as the program protocol check, with its own fallback
                // name.
                IsDownLoadSelfCheckReport = !hasRunningSelfCheckReport;

                // 播放日志下载按钮状态：同一设备正在进行 PlayLog 类型的任务时禁用
                var playLogTaskName = Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_PlayLog") ?? "播放日志";
                // Play log tasks are collected once, whatever their status, so the pending check
                // and the progress value below both work from the same list.
                var playLogTasks = allTasks.Where(t => t.TaskName == playLogTaskName && t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskType == TaskType.DownLoad).ToList();
                var isPlayLogDownloading = playLogTasks.Any(t => t.TaskStatus != CustomTaskStatus.Completed && t.TaskStatus != CustomTaskStatus.Failed);
                // IsDownLoadPlayLog and IsDownLoadingPlayLog are always set to opposite values.
                IsDownLoadPlayLog = !isPlayLogDownloading;
                IsDownLoadingPlayLog = isPlayLogDownloading;
                // Shows the highest progress among the pending play log tasks. For example,
                // pending tasks at 30 and 70 give 70, and with nothing pending the value is 0.
                // DefaultIfEmpty(0) keeps Max from throwing on an empty sequence.
                DownLoadingPlayLogPercent = isPlayLogDownloading
                    ? playLogTasks.Where(t => t.TaskStatus != CustomTaskStatus.Completed && t.TaskStatus != CustomTaskStatus.Failed)
                        .Select(t => t.Progress).DefaultIfEmpty(0).Max()
                    : 0;

                // 4G日志下载/记录按钮状态：同一设备正在进行 FourGLog 类型的任务时禁用
                //   - isTaskPending：存在非完成/失败状态的任务
                //   - isTaskFinished：存在已完成或失败的任务
                var fourGLogTaskName = Helper.ResourceDictionaryManager.GetResource("TaskCenter_Type_FourGLog") ?? "4G日志";
                // The 4G tasks are filtered like the play log tasks: any status, same name, same
                // SN, DownLoad type.
                var fourGLogTasks = allTasks.Where(t => t.TaskName == fourGLogTaskName && t.DeviceSn == CurrentDeviceModel.Sn &&
                                                t.TaskType == TaskType.DownLoad).ToList();
                var isTaskPending = fourGLogTasks.Any(t => t.TaskStatus != CustomTaskStatus.Completed &&
                                                t.TaskStatus != CustomTaskStatus.Failed);
                // isTaskPending and isTaskFinished can both be true, for example with one
                // Completed task and one queued task. Pending is checked first below, so it wins.
                var isTaskFinished = fourGLogTasks.Any(t => t.TaskStatus == CustomTaskStatus.Completed ||
                                                t.TaskStatus == CustomTaskStatus.Failed);
                // Through its setter, this flag also re-announces IsToggleFourGLogRecordEnabled.
                IsDownLoadFourGLog = !isTaskPending;
                // Both 4G download flags are reset to false on every refresh; nothing in this
                // method sets them back to true.
                CanDownloadFourGLog = false;
                IsFourGLogDownloadVisible = false;
                if (isTaskPending)
                {
                    // The count uses the same not-Completed and not-Failed rule as isTaskPending.
                    Brireria.Base.Log.NLogHelper.LogInfo($"4G日志：存在进行中任务，IsDownLoadFourGLog=false，设备SN: {CurrentDeviceModel?.Sn ?? "未知"}，进行中任务数: {fourGLogTasks.Count(t => t.TaskStatus != CustomTaskStatus.Completed && t.TaskStatus != CustomTaskStatus.Failed)}");
                    // A task in Downloading or CommandSent means the recording period is over. The
                    // timer is stopped and the flag and text are cleared, so the button goes back
                    // to its start text.
                    if (fourGLogTasks.Any(t => t.TaskStatus == CustomTaskStatus.Downloading || t.TaskStatus == CustomTaskStatus.CommandSent)
                        && IsRecordingFourGLog)
                    {
                        // 任务已进入下载阶段时停止倒计时并结束记录状态
                        StopFourGLogCountdownTimer();
                        IsRecordingFourGLog = false;
                        // While a task is pending but not yet at the download stage, an active
                        // recording keeps its countdown running.
                        FourGLogCountdown = "";
                    }
                    else if (!IsRecordingFourGLog)
                    {
                        // 未在记录时清除残留的倒计时文本
                        FourGLogCountdown = "";
                    }
                }
                else if (isTaskFinished)
                {
                    // 任务已完成或失败：归零倒计时文本并允许开始新一轮记录
                    Brireria.Base.Log.NLogHelper.LogDebug("4G日志：任务已完成或失败，设备SN: " + (CurrentDeviceModel?.Sn ?? "未知") + "，恢复可开始记录");
                    // This branch runs only when nothing is pending but a task has ended. For
                    // example, a single Completed task leaves IsDownLoadFourGLog true and
                    // recording off. Clearing _currentFourGLogTaskId lets the next recording start
                    // with no task tied to it.
                    IsRecordingFourGLog = false;
                    FourGLogCountdown = "";
                    _currentFourGLogTaskId = null;
                }

                // 有日志下载按钮被禁用时记录按钮状态及当前设备的下载任务
                if (!IsSystemLogDownloadEnabled || !IsRunningLogDownloadEnabled || !IsViplexLogDownloadEnabled)
                {
                    // Runs only when one of the three main log buttons is disabled. It lists each
                    // of this device's download tasks as name|id|status for the SFtp log module.
                    var taskInfos = allTasks.Where(t => t.DeviceSn == CurrentDeviceModel.Sn && t.TaskType == TaskType.DownLoad).Select(t => $"{t.TaskName}|{t.TaskId}|{t.TaskStatus}").ToList();
                    NLogHelper.LogInfo(LogModuleType.SFtp, $"{LogDownloadTraceTag} 按钮状态 deviceSn={CurrentDeviceModel.Sn} sysEnabled={IsSystemLogDownloadEnabled} runningEnabled={IsRunningLogDownloadEnabled} viplexEnabled={IsViplexLogDownloadEnabled} ValidDevice={ValidDevice} IsSupport={IsSupport} downloadTasks=[{string.Join("; ", taskInfos)}]");
                }

                // This call runs after every flag above has been set, on any path that gets past
                // the null-device check.
                RefreshLogAvailabilityBindings();
        }

        /// <summary>
        /// 是否可以下载系统日志
        /// </summary>
        public bool IsDownLoadSysLog
        {
            get => _isDownLoadSysLog;
            set
            {
                // The derived enabled property is re-announced only when SetProperty reports a
                // real change, so setting the same value again raises nothing extra.
                if (SetProperty(ref _isDownLoadSysLog, value, true))
                {
                    RaisePropertyChanged(nameof(IsSystemLogDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// 是否可以下载运行日志
        /// </summary>
        public bool IsDownLoadRunningLog
        {
            get => _isDownLoadRunningLog;
            set
            {
                // Uses the same change-only pattern for the running log's derived enabled
                // property.
                if (SetProperty(ref _isDownLoadRunningLog, value, true))
                {
                    RaisePropertyChanged(nameof(IsRunningLogDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// 是否可以下载Viplex日志
        /// </summary>
        public bool IsDownLoadViplexLog
        {
            get => _isDownLoadViplexLog;
            set
            {
                // Uses the same change-only pattern for the Viplex log's derived enabled property.
                if (SetProperty(ref _isDownLoadViplexLog, value, true))
                {
                    RaisePropertyChanged(nameof(IsViplexLogDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// 是否可以下载节目协议
        /// </summary>
        public bool IsDownLoadProgramProtocol
        {
            get => _isDownLoadProgramProtocol;
            set
            {
                // IsProgramProtocolDownloadEnabled depends on this flag and on
                // IsSupportDownLoadProgramProtocol, so a change to either one re-announces it.
                if (SetProperty(ref _isDownLoadProgramProtocol, value, true))
                {
                    RaisePropertyChanged(nameof(IsProgramProtocolDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// 是否支持下载节目协议
        /// </summary>
        public bool IsSupportDownLoadProgramProtocol
        {
            get => _isSupportDownLoadProgramProtocol;
            set
            {
                // This is the support half of the pair that IsProgramProtocolDownloadEnabled
                // depends on.
                if (SetProperty(ref _isSupportDownLoadProgramProtocol, value, true))
                {
                    RaisePropertyChanged(nameof(IsProgramProtocolDownloadEnabled));
                }
            }
        }


        /// <summary>
        /// 是否可以下载4G日志
        /// </summary>
        public bool IsDownLoadFourGLog
        {
            get => _isDownLoadFourGLog;
            set
            {
                if (SetProperty(ref _isDownLoadFourGLog, value, true))
                {
                    RaisePropertyChanged(nameof(IsToggleFourGLogRecordEnabled));
                }
            }
        }

        /// <summary>
        /// 是否正在记录4G日志
        /// </summary>
        public bool IsRecordingFourGLog
        {
            get => _isRecordingFourGLog;
            set
            {
                // The button text and the button's enabled state both depend on the recording
                // flag, so both are re-announced.
                if (SetProperty(ref _isRecordingFourGLog, value, true))
                {
                    RaisePropertyChanged(nameof(FourGLogRecordButtonContent));
                    RaisePropertyChanged(nameof(IsToggleFourGLogRecordEnabled));
                }
            }
        }

        /// <summary>
        /// 是否可以下载4G日志
        /// </summary>
        public bool CanDownloadFourGLog { get => _canDownloadFourGLog; set => SetProperty(ref _canDownloadFourGLog, value, true); }

        /// <summary>
        /// 是否显示4G日志下载命令
        /// </summary>
        public bool IsFourGLogDownloadVisible { get => _isFourGLogDownloadVisible; set => SetProperty(ref _isFourGLogDownloadVisible, value, true); }

        /// <summary>
        /// 4G日志采集时长
        /// </summary>
        public int FourGLogDuration { get => _fourGLogDuration; set => SetProperty(ref _fourGLogDuration, value, true); }

        /// <summary>
        /// 4G日志时长选项列表（显示值）
        /// </summary>
        public ObservableCollection<string> FourGLogDurationList { get => _fourGLogDurationList; set => SetProperty(ref _fourGLogDurationList, value, true); }

        /// <summary>
        /// 选中的时长索引（绑定 ComboBox.SelectedIndex）
        /// </summary>
        public int FourGLogDurationIndex
        {
            get => _fourGLogDurationIndex;
            set
            {
                // An index outside 0 to Length−1, such as −1 when the ComboBox has no selection,
                // is still stored but leaves FourGLogDuration unchanged. Index 2, for example,
                // takes FourGLogDurationValues[2].
                if (SetProperty(ref _fourGLogDurationIndex, value, true) && value >= 0 && value < FourGLogDurationValues.Length)
                {
                    FourGLogDuration = FourGLogDurationValues[value];
                }
            }
        }

        /// <summary>
        /// 倒计时显示文本，决定按钮内容
        /// </summary>
        public string FourGLogCountdown
        {
            get => _fourGLogCountdown;
            set
            {
                // The button text shows this value while recording, so each countdown tick has to
                // refresh it.
                if (SetProperty(ref _fourGLogCountdown, value, true))
                {
                    RaisePropertyChanged(nameof(FourGLogRecordButtonContent));
                }
            }
        }

        /// <summary>
        /// 录制4G日志按钮内容（开始 / 倒计时文本）
        /// </summary>
        public string FourGLogRecordButtonContent
        {
            get
            {
                // When not recording, the button shows the localized start text, or the literal
                // fallback. While recording it shows the countdown text, which may be empty.
                if (!IsRecordingFourGLog)
                {
                    return Helper.ResourceDictionaryManager.GetResource("FourGLog_StartRecord") ?? "开始记录";
                }
                return FourGLogCountdown;
            }
        }

        /// <summary>
        /// 录制4G日志按钮是否启用
        /// </summary>
        public bool IsToggleFourGLogRecordEnabled => IsDownLoadFourGLog && IsSupportFourGLog || IsRecordingFourGLog;

        /// <summary>
        /// 是否支持4G日志
        /// </summary>
        public bool IsSupportFourGLog
        {
            get => _isSupportFourGLog;
            set
            {
                // Since && binds tighter than ||, the toggle is enabled when there is no pending
                // 4G task and 4G is supported, or whenever recording is on, which keeps the button
                // active so the user can stop.
                if (SetProperty(ref _isSupportFourGLog, value, true))
                {
                    RaisePropertyChanged(nameof(IsToggleFourGLogRecordEnabled));
                    // Support also controls whether the 4G card is visible, so both dependents are
                    // raised.
                    RaisePropertyChanged(nameof(IsFourGLogCardVisible));
                }
            }
        }

        /// <summary>
        /// The device argument only supplies the SN for the log line; the start logic runs for the
        /// current device without receiving it.
        /// </summary>
        private void OnFourGLogDownLoadCommand(DeviceModel device)
        {
            Brireria.Base.Log.NLogHelper.LogInfo("4G日志：FourGLogDownLoadCommand触发，设备SN: " + (device?.Sn ?? CurrentDeviceModel?.Sn ?? "未知"));
            
            // 与点击录制按钮走同一个开始记录逻辑
            OnStartFourGLogRecordCommand();
        }

        private void OnToggleFourGLogRecordCommand()
        {
            // The recording flag alone decides whether the press stops the recording or starts a
            // new one.
            if (IsRecordingFourGLog)
            {
                OnStopFourGLogRecordCommand();
            }
            else
            {
                OnStartFourGLogRecordCommand();
            }
        }
    }
}
