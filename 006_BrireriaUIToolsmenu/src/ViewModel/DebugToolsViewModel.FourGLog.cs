/*
 * Runs the 4G log workflow for the selected device and holds the run-log page properties. Starting
 * a recording checks the duration, asks for a save folder, then sends command 0 through the
 * device's LogRepository. Only after the device answers does it queue a CustomTask in
 * DownloadTaskManager and publish a message that opens the task center. A successful start stores
 * the task id, the start time and the remaining seconds, then drives a one-second DispatcherTimer
 * countdown. Stopping, ending with command 1 and creating a download task each set
 * IsRecordingFourGLog, CanDownloadFourGLog, IsFourGLogDownloadVisible and IsDownLoadFourGLog in
 * their own combination, and those flags drive what the view shows.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using static Brireria.Core.Device.DownLoadLog.DownLoadLog;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.TaskCenter.ViewModel;
using Base.MessageCenter;
using System;
using System.Windows.Threading;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        #region 4g日志
        /// <summary>
        /// 开始4G日志记录：先下发命令 0 开始记录（由板端本地计时），下发成功后再在下载中心添加任务。
        /// 早添加任务会导致：先完成下发并打开 FourGLogView，板端可能还处于上一次「结束记录」状态。
        /// </summary>
        private void OnStartFourGLogRecordCommand()
        {
            try
            {
                if (CurrentDeviceModel == null)
                {
                    NLogHelper.LogWarn("4G日志：当前设备为空，无法开始记录", nameof(OnStartFourGLogRecordCommand));
                    return;
                }

                // Only 1, 3 or 5 minutes are accepted. Any other value logs and returns before the
                // folder dialog, so no command is sent and no task is created.
                if (FourGLogDuration != 1 && FourGLogDuration != 3 && FourGLogDuration != 5)
                {
                    NLogHelper.LogWarn($"4G日志：记录时长参数无效，Duration: {FourGLogDuration}", nameof(OnStartFourGLogRecordCommand));
                    return;
                }

                // 先选择保存路径，用户取消则不发送记录命令，也不添加任务
                string selectedPath = SelectLogSavePath();
                // A null path is treated as cancellation. Because the check runs before the
                // repository is built, a cancelled dialog leaves the device untouched.
                if (selectedPath == null)
                {
                    NLogHelper.LogInfo("4G日志：用户取消选择路径，设备SN: " + CurrentDeviceModel.Sn, nameof(OnStartFourGLogRecordCommand));
                    return;
                }

                // The duration is entered in minutes but the device and the countdown use seconds.
                // For example, 3 minutes becomes 180, which is both sent with command 0 and used
                // to seed the local countdown.
                int recordTimeSeconds = FourGLogDuration * 60;
                // A new DeviceControlRepositories is built for the current device on every start.
                // If it exposes no LogRepository, the user gets the generic failure box and
                // nothing is queued.
                var repo = new DeviceControlRepositories(CurrentDeviceModel);
                var logRepository = repo.LogRepository;
                if (logRepository == null)
                {
                    NLogHelper.LogWarn("4G日志：LogRepository为空，无法开始记录", nameof(OnStartFourGLogRecordCommand));
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip") ?? "操作失败", ResultType.Fail);
                    return;
                }

                NLogHelper.LogInfo($"4G日志：先下发开始记录，设备SN: {CurrentDeviceModel.Sn}，Duration: {FourGLogDuration}分钟", nameof(OnStartFourGLogRecordCommand));
                // Command 0 starts recording for recordTimeSeconds. The response is handled inside
                // Dispatcher.Invoke so that the bound properties, the result box and the
                // DispatcherTimer are all touched on the UI thread.
                logRepository.FourGLogOperation(0, recordTimeSeconds, (result) =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // With no response, only the failure box is shown. No task is queued and
                        // none of the recording flags or countdown fields change.
                        if (result == null)
                        {
                            NLogHelper.LogWarn("4G日志：开始记录回调响应为空，设备SN: " + CurrentDeviceModel?.Sn, nameof(OnStartFourGLogRecordCommand));
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip") ?? "操作失败", ResultType.Fail);
                            return;
                        }
                        // When the device reports FourGLog_ErrorCode_SpaceInsufficient, no result
                        // box is shown. A waiting task marked RecordingAlreadyStarted = false is
                        // queued so the task center reports the outcome, and the countdown and
                        // recording flags are left as they were.
                        if (result.Code == FourGLog_ErrorCode_SpaceInsufficient)
                        {
                            NLogHelper.LogWarn("4G日志：开始记录失败(空间不足)，改为入任务中心统一展示，设备SN: " + CurrentDeviceModel?.Sn + "，Code: 0x14", nameof(OnStartFourGLogRecordCommand));
                            var taskFail = new CustomTask
                            {
                                TaskId = Guid.NewGuid().ToString(),
                                TaskType = TaskType.DynamicTime,
                                TaskTime = DateTime.Now,
                                DeviceSn = CurrentDeviceModel.Sn,
                                DeviceName = CurrentDeviceModel.AliasName,
                                TaskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_FourGLog") ?? "4G日志",
                                TaskContent = iJsonConvert.SerializeObject(new DownloadModel
                                {
                                    DownloadType = DownloadType.FourGLog,
                                    FileFolder = selectedPath,
                                    FileName = "",
                                    Duration = FourGLogDuration,
                                    RecordingAlreadyStarted = false
                                }),
                                TaskStatus = CustomTaskStatus.Waiting
                            };
                            // Adding the task and then publishing DownLoadTaskCenterShowMessage
                            // with TableItemIndex.All brings the task center up on every tab. The
                            // same pair of calls is used by the success path and by the download
                            // command.
                            DownloadTaskManager.GetInstance().AddTask(taskFail);
                            MessageCenter.Instance.Publish(this, new MessageEventArgs("DownLoadTaskCenterShowMessage", TableItemIndex.All));
                            return;
                        }
                        // For any other failure, the message text prefers the device's own
                        // Message, then the localized resource, then the literal fallback.
                        if (!result.IsSuccess)
                        {
                            string failMsg = result.Message
                                ?? ResourceDictionaryManager.GetResource("Debug_SetFailedTip")
                                ?? "操作失败";
                            ResultBox.Instance.ShowResult(failMsg, ResultType.Fail);
                            NLogHelper.LogWarn($"4G日志：开始记录失败，设备SN: {CurrentDeviceModel?.Sn}，Code: {result.Code}，Message: {result.Message}", nameof(OnStartFourGLogRecordCommand));
                            return;
                        }
                        // 下发成功后再在任务中心添加任务，手机端实际已开始记录
                        var recordingStartedAt = DateTime.Now;
                        // RecordingAlreadyStarted = true together with RecordingStartedAt records
                        // that the device is already recording. The "o" round-trip format keeps
                        // the offset and full precision, so the string can be parsed back to the
                        // same instant.
                        var task = new CustomTask
                        {
                            TaskId = Guid.NewGuid().ToString(),
                            TaskType = TaskType.DynamicTime,
                            TaskTime = recordingStartedAt,
                            DeviceSn = CurrentDeviceModel.Sn,
                            DeviceName = CurrentDeviceModel.AliasName,
                            TaskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_FourGLog") ?? "4G日志",
                            TaskContent = iJsonConvert.SerializeObject(new DownloadModel
                            {
                                DownloadType = DownloadType.FourGLog,
                                FileFolder = selectedPath,
                                FileName = "",
                                Duration = FourGLogDuration,
                                RecordingAlreadyStarted = true,
                                RecordingStartedAt = recordingStartedAt.ToString("o")//ISO 8601 往返格式字符串 "2026-04-17T16:57:05.1234567+08:00"
                            }),
                            TaskStatus = CustomTaskStatus.Waiting
                        };
                        DownloadTaskManager.GetInstance().AddTask(task);
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("DownLoadTaskCenterShowMessage", TableItemIndex.All));

                        // The task id is kept so that OnStopFourGLogRecordCommand can ask the
                        // download center to end this particular task's recording.
                        _currentFourGLogTaskId = task.TaskId;
                        // While recording, the download action is disabled and hidden. It is only
                        // re-enabled by DoStopFourGLogRecordAndShowDownload after a successful
                        // command 1.
                        IsRecordingFourGLog = true;
                        IsDownLoadFourGLog = false;
                        CanDownloadFourGLog = false;
                        IsFourGLogDownloadVisible = false;
                        _fourGLogRecordStartTime = recordingStartedAt;
                        _fourGLogRecordTotalSeconds = recordTimeSeconds;
                        _fourGLogRemainingSeconds = recordTimeSeconds;
                        // The display is seeded before the first tick, which comes one second
                        // later. For example, 180 seconds shows "03:00" plus the suffix
                        // immediately instead of a blank field.
                        FourGLogCountdown = FormatCountdown(recordTimeSeconds);
                        // The timer starts only after _fourGLogRemainingSeconds is set, because
                        // every tick decrements that field.
                        StartFourGLogCountdownTimer();
                        NLogHelper.LogInfo("4G日志：任务已入队并启动本地倒计时，TaskId: " + task.TaskId + "，设备SN: " + CurrentDeviceModel.Sn, nameof(OnStartFourGLogRecordCommand));
                        // 不在此弹出 FourGLogView，记录结束后由命令 3 触发
                    });
                });
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("4G日志：OnStartFourGLogRecordCommand异常，设备SN: " + CurrentDeviceModel?.Sn, ex);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip") ?? "操作失败", ResultType.Fail);
            }
        }

        /// <summary>
        /// Splits the seconds into two-digit minutes and seconds and appends the localized suffix.
        /// For example, 125 becomes "02:05" plus the suffix. D2 is a minimum width, so values of
        /// 100 minutes or more would show three digits.
        /// </summary>
        private string FormatCountdown(int remainingSeconds)
        {
            int min = remainingSeconds / 60;
            int sec = remainingSeconds % 60;
            string suffix = ResourceDictionaryManager.GetResource("FourGLog_Countdown") ?? "后停止";
            return $"{min:D2}:{sec:D2}{suffix}";
        }

        private void StartFourGLogCountdownTimer()
        {
            // Any running timer is stopped and unhooked first, so restarting never leaves two
            // timers decrementing the same counter.
            StopFourGLogCountdownTimer();
            // DispatcherTimer ticks on the dispatcher of the thread that creates it. Here that is
            // the UI thread, because the caller runs inside Dispatcher.Invoke, so the tick handler
            // can set bound properties directly.
            _fourGLogCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _fourGLogCountdownTimer.Tick += OnFourGLogCountdownTick;
            _fourGLogCountdownTimer.Start();
        }

        private void StopFourGLogCountdownTimer()
        {
            // Calling this when no timer exists does nothing. Unhooking the Tick handler before
            // dropping the reference keeps a stopped timer from calling back into this view model.
            _fourGLogCountdownTimer?.Stop();
            if (_fourGLogCountdownTimer != null)
            {
                _fourGLogCountdownTimer.Tick -= OnFourGLogCountdownTick;
                _fourGLogCountdownTimer = null;
            }
        }

        private void OnFourGLogCountdownTick(object sender, EventArgs e)
        {
            // The countdown goes by ticks, not by _fourGLogRecordStartTime. From 180, tick 179
            // shows "00:01" and tick 180 reaches 0, which stops the timer and clears the text.
            _fourGLogRemainingSeconds--;
            if (_fourGLogRemainingSeconds <= 0)
            {
                StopFourGLogCountdownTimer();
                IsRecordingFourGLog = false;
                FourGLogCountdown = "";
                // 按现网逻辑：不在此处下发命令 1，记录结束时由手机端触发命令 3，再由命令 3 响应触发 FourGLogView
                return;
            }
            FourGLogCountdown = FormatCountdown(_fourGLogRemainingSeconds);
        }

        /// <summary>
        /// 下发命令 1 结束记录，再根据响应设置是否可下载及下载框是否显示
        /// </summary>
        private void DoStopFourGLogRecordAndShowDownload()
        {
            // With no device, this returns without changing any flag, so the recording and
            // download state stay as they were.
            if (CurrentDeviceModel == null)
            {
                NLogHelper.LogWarn("4G日志：DoStopFourGLogRecordAndShowDownload 当前设备为空，跳过结束记录", nameof(DoStopFourGLogRecordAndShowDownload));
                return;
            }
            var repo = new DeviceControlRepositories(CurrentDeviceModel);
            var logRepository = repo.LogRepository;
            if (logRepository == null)
            {
                NLogHelper.LogWarn("4G日志：DoStopFourGLogRecordAndShowDownload LogRepository为空，设备SN: " + CurrentDeviceModel.Sn + "，跳过结束记录", nameof(DoStopFourGLogRecordAndShowDownload));
                return;
            }
            NLogHelper.LogInfo("4G日志：下发结束记录命令，设备SN: " + CurrentDeviceModel.Sn, nameof(DoStopFourGLogRecordAndShowDownload));
            // Command 1 ends the recording and carries no record time, hence the null. As with
            // command 0, the response is applied on the UI thread.
            logRepository.FourGLogOperation(1, null, (result) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // A missing response still counts as the end of recording. IsDownLoadFourGLog
                    // becomes true, but the download box stays hidden.
                    if (result == null)
                    {
                        NLogHelper.LogWarn("4G日志：结束记录回调响应为空，设备SN: " + CurrentDeviceModel?.Sn, nameof(DoStopFourGLogRecordAndShowDownload));
                        IsRecordingFourGLog = false;
                        IsFourGLogDownloadVisible = false;
                        IsDownLoadFourGLog = true;
                        return;
                    }
                    // Running out of space at stop time is shown as a Wait-type result box rather
                    // than a Fail, and it disables downloading.
                    if (result.Code == FourGLog_ErrorCode_SpaceInsufficient)
                    {
                        string spaceMsg = ResourceDictionaryManager.GetResource("FourGLog_Error_SpaceInsufficient") ?? "存储空间不足，无法记录4G日志，请清理设备存储后重试";
                        ResultBox.Instance.ShowResult(spaceMsg, ResultType.Wait);
                        NLogHelper.LogWarn("4G日志：结束记录失败(空间不足)，设备SN: " + CurrentDeviceModel?.Sn + "，Code: 0x14", nameof(DoStopFourGLogRecordAndShowDownload));
                        IsRecordingFourGLog = false;
                        CanDownloadFourGLog = false;
                        IsFourGLogDownloadVisible = false;
                        IsDownLoadFourGLog = true;
                        return;
                    }
                    // Otherwise the device's IsSuccess alone decides whether download is both
                    // enabled and visible. Every branch that gets a response sets
                    // IsDownLoadFourGLog to true and IsRecordingFourGLog to false.
                    IsRecordingFourGLog = false;
                    CanDownloadFourGLog = result.IsSuccess;
                    IsFourGLogDownloadVisible = result.IsSuccess;
                    IsDownLoadFourGLog = true;
                    NLogHelper.LogInfo($"4G日志：结束记录结果，设备SN: {CurrentDeviceModel?.Sn}，Success: {result.IsSuccess}，CanDownload: {result.IsSuccess}，DownloadVisible: {result.IsSuccess}", nameof(DoStopFourGLogRecordAndShowDownload));
                    if (!result.IsSuccess)
                    {
                        NLogHelper.LogWarn($"4G日志：结束记录失败，设备SN: {CurrentDeviceModel?.Sn}，Code: {result.Code}，Message: {result.Message}", nameof(DoStopFourGLogRecordAndShowDownload));
                    }
                });
            });
        }

        /// <summary>
        /// 手动停止记录：停止本地倒计时，并请求下载中心结束当前4G日志任务的记录。
        /// </summary>
        private void OnStopFourGLogRecordCommand()
        {
            try
            {
                if (CurrentDeviceModel == null)
                {
                    NLogHelper.LogWarn("4G日志：当前设备为空，无法停止记录", nameof(OnStopFourGLogRecordCommand));
                    return;
                }
                NLogHelper.LogInfo("4G日志：用户手动停止记录，设备SN: " + CurrentDeviceModel.Sn + "，TaskId: " + _currentFourGLogTaskId, nameof(OnStopFourGLogRecordCommand));
                // The timer is stopped before the countdown text is cleared, so a pending tick
                // cannot write a new value over the empty string.
                StopFourGLogCountdownTimer();
                IsRecordingFourGLog = false;
                FourGLogCountdown = "";
                // 由下载中心对应任务结束记录
                if (!string.IsNullOrEmpty(_currentFourGLogTaskId))
                    DownloadTaskManager.GetInstance().RequestFourGLogStop(_currentFourGLogTaskId);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("4G日志：OnStopFourGLogRecordCommand异常，设备SN: " + CurrentDeviceModel?.Sn, ex);
            }
        }

        /// <summary>
        /// 点击下载：选择保存路径后直接创建任务并添加到下载中心，不弹第二个 FourGLogView。
        /// </summary>
        private void OnDownloadFourGLogCommand(brireria.Core.Device.Model.Device.DeviceModel device)
        {
            try
            {
                if (CurrentDeviceModel == null)
                {
                    NLogHelper.LogWarn("4G日志：当前设备为空，无法下载", nameof(OnDownloadFourGLogCommand));
                    return;
                }
                // A download also requires a folder, and cancelling returns before any task is
                // created or any flag changes.
                string selectedPath = SelectLogSavePath();
                if (selectedPath == null)
                {
                    NLogHelper.LogInfo("4G日志：用户取消选择路径，设备SN: " + CurrentDeviceModel.Sn, nameof(OnDownloadFourGLogCommand));
                    return;
                }
                NLogHelper.LogInfo("4G日志：点击下载，创建任务并添加到下载中心，设备SN: " + CurrentDeviceModel.Sn + "，保存路径: " + selectedPath, nameof(OnDownloadFourGLogCommand));
                // 与远程升级等一致：创建 CustomTask 并 AddTask 到全局下载中心，任务带 TaskContent(DownloadModel) 和选择的 FileFolder
                var task = new CustomTask
                {
                    TaskId = Guid.NewGuid().ToString(),
                    TaskType = TaskType.DynamicTime,
                    TaskTime = DateTime.Now,
                    DeviceSn = CurrentDeviceModel.Sn,
                    DeviceName = CurrentDeviceModel.AliasName,
                    TaskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_FourGLog") ?? "4G日志",
                    TaskContent = iJsonConvert.SerializeObject(new DownloadModel
                    {
                        DownloadType = DownloadType.FourGLog,
                        FileFolder = selectedPath,
                        FileName = "",
                        Duration = null
                    }),
                    TaskStatus = CustomTaskStatus.Waiting
                };
                DownloadTaskManager.GetInstance().AddTask(task);
                MessageCenter.Instance.Publish(this, new MessageEventArgs("DownLoadTaskCenterShowMessage", TableItemIndex.All));
                // 禁止重复下载，不弹第二个 FourGLogView（避免又一个弹框）
                CanDownloadFourGLog = false;
                IsFourGLogDownloadVisible = true;
                IsDownLoadFourGLog = false;
                NLogHelper.LogInfo($"4G日志：下载任务已创建并添加，TaskId: {task.TaskId}，设备SN: {task.DeviceSn}，保存路径: {selectedPath}，CanDownload=false，DownloadVisible=true", nameof(OnDownloadFourGLogCommand));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("4G日志：OnDownloadFourGLogCommand异常，设备SN: " + CurrentDeviceModel?.Sn, ex);
            }
        }

        #endregion

        #region 运行日志页面字段
        /// <summary>
        /// SetProperty returns true only when the value actually changes. Only then is the change
        /// notice raised for the dependent IsSelfCheckReportDownloadEnabled, so an unchanged
        /// assignment raises nothing.
        /// </summary>
        public bool IsSupportDownLoadSelfCheckReport
        {
            get => _isSupportDownLoadSelfCheckReport;
            set
            {
                if (SetProperty(ref _isSupportDownLoadSelfCheckReport, value))
                {
                    RaisePropertyChanged(nameof(IsSelfCheckReportDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// Like IsSupportDownLoadSelfCheckReport, this feeds IsSelfCheckReportDownloadEnabled, so a
        /// change to either one re-evaluates that property.
        /// </summary>
        public bool IsDownLoadSelfCheckReport
        {
            get => _isDownLoadSelfCheckReport;
            set
            {
                if (SetProperty(ref _isDownLoadSelfCheckReport, value))
                {
                    RaisePropertyChanged(nameof(IsSelfCheckReportDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// Support for play logs affects two dependent properties, whether downloading is enabled
        /// and whether the card is shown, so both are notified.
        /// </summary>
        public bool IsSupportPlayLog
        {
            get => _isSupportPlayLog;
            set
            {
                if (SetProperty(ref _isSupportPlayLog, value))
                {
                    RaisePropertyChanged(nameof(IsPlayLogDownloadEnabled));
                    RaisePropertyChanged(nameof(IsPlayLogCardVisible));
                }
            }
        }
        /// <summary>
        /// Unlike IsSupportPlayLog, this only affects IsPlayLogDownloadEnabled and not the card's
        /// visibility.
        /// </summary>
        public bool IsDownLoadPlayLog
        {
            get => _isDownLoadPlayLog;
            set
            {
                if (SetProperty(ref _isDownLoadPlayLog, value))
                {
                    RaisePropertyChanged(nameof(IsPlayLogDownloadEnabled));
                }
            }
        }

        /// <summary>
        /// Plain notifying properties with no dependents: the in-progress flag and percentage for
        /// play-log downloads.
        /// </summary>
        public bool IsDownLoadingPlayLog
        {
            get => _isDownLoadingPlayLog;
            set => SetProperty(ref _isDownLoadingPlayLog, value);
        }

        public int DownLoadingPlayLogPercent
        {
            get => _downLoadingPlayLogPercent;
            set => SetProperty(ref _downLoadingPlayLogPercent, value);
        }
        
        public string ProgramProtocolDisplayName
        {
            get => _programProtocolDisplayName;
            set => SetProperty(ref _programProtocolDisplayName, value);
        }

        public string CurrentPlayingProgramName
        {
            get => _currentPlayingProgramName;
            set => SetProperty(ref _currentPlayingProgramName, value);
        }

        /// <summary>
        /// The can-execute check always returns true. Because the property is expression-bodied,
        /// each read builds a new DelegateCommand around OnRefreshProgramProtocolName.
        /// </summary>
        public DelegateCommand<object> RefreshProgramProtocolNameCommand =>
       new DelegateCommand<object>(OnRefreshProgramProtocolName, (arg) => { return true; });
        #endregion
    }
}
