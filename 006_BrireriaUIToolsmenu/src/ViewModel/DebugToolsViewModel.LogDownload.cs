/*
 * Turns the debug tool's download buttons into queued download tasks for one device. Most handlers
 * work the same way. They take the command argument, or CurrentDeviceModel when it is null. They
 * ask for a folder through TryPickLogSaveFolder. Then they give BeginEnqueueLogDownloadAfterPick a
 * label and a factory that takes path, serial and alias and returns a CustomTask whose TaskContent
 * is a JSON-serialized DownloadModel. Program protocol downloads first check that the device has
 * something to download. Play logs swap the folder picker for an export dialog that also supplies
 * dates, format and a base URL. OnLoaded resets the program protocol display and subscribes to
 * task status changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Toolsmenu.View;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.DownLoadLog;
using Brireria.Core.Device.DownLoadLog.PlayLog;
using Config;
using Brireria.Bll.Program;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Queues a system log download. The task itself comes from BuildLogDownloadTask with
        /// DownloadType.应用日志 and the task name looked up before enqueueing.
        /// </summary>
        private void OnDeviceSysLogDownLoad2Command(DeviceModel? device)
        {
            // A null argument falls back to the current device. clickDevice can still be null here
            // and is passed on as it is.
            DeviceModel? clickDevice = device ?? CurrentDeviceModel;
            NLogHelper.LogInfo(LogModuleType.File,
                $"{LogDownloadTraceTag} 点击系统日志下载 deviceSn={clickDevice?.Sn} enabled={IsSystemLogDownloadEnabled} IsDownLoadSysLog={IsDownLoadSysLog} ValidDevice={ValidDevice} IsSupport={IsSupport}");

            // When no folder is chosen, the handler stops without logging a path or queueing
            // anything.
            if (!TryPickLogSaveFolder(out var folderPath))
            {
                return;
            }

            NLogHelper.LogInfo(LogModuleType.File, $"{LogDownloadTraceTag} 系统日志已选路径 path={folderPath} 立即入队");
            var taskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_SystemLog");
            // The factory ignores the sn and alias it receives and builds the task from
            // clickDevice as captured at click time.
            BeginEnqueueLogDownloadAfterPick(
                folderPath,
                "系统日志",
                (path, sn, alias) => BuildLogDownloadTask(
                    clickDevice,
                    path,
                    DownLoadLog.DownloadType.应用日志,
                    taskName),
                clickDevice);
        }

        /// <summary>
        /// Each read of this property builds a new DelegateCommand whose can-execute always returns
        /// true, so the command itself never disables its button.
        /// </summary>
        public DelegateCommand<DeviceModel>? DeviceRunningLogDownLoadCommand => new DelegateCommand<DeviceModel>(OnDeviceRunningLogDownLoadCommand, args => true);

        private void OnDeviceRunningLogDownLoadCommand(DeviceModel? device)
        {
            DeviceModel? clickDevice = device ?? CurrentDeviceModel;
            NLogHelper.LogInfo(LogModuleType.File,
                $"{LogDownloadTraceTag} 点击运行日志下载 deviceSn={clickDevice?.Sn} enabled={IsRunningLogDownloadEnabled} IsDownLoadRunningLog={IsDownLoadRunningLog} ValidDevice={ValidDevice} IsSupport={IsSupport}");

            if (!TryPickLogSaveFolder(out var folderPath))
            {
                return;
            }

            NLogHelper.LogInfo(LogModuleType.File, $"{LogDownloadTraceTag} 运行日志已选路径 path={folderPath} 立即入队");
            var taskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_RunningLog");
            // Same flow as the system log handler, differing only in DownloadType.Ilo日志 and the
            // running-log task name.
            BeginEnqueueLogDownloadAfterPick(
                folderPath,
                "运行日志",
                (path, sn, alias) => BuildLogDownloadTask(
                    clickDevice,
                    path,
                    DownLoadLog.DownloadType.Ilo日志,
                    taskName),
                clickDevice);
        }

        /// <summary>
        /// Unlike the two device log commands, the click log records IsLogFileTabContentVisible
        /// instead of ValidDevice and IsSupport. The task is also built inline here rather than
        /// through BuildLogDownloadTask.
        /// </summary>
        public DelegateCommand<DeviceModel>? ViplexLogDownLoadCommand => new DelegateCommand<DeviceModel>(OnViplexLogDownLoadCommand, args => true);

        private void OnViplexLogDownLoadCommand(DeviceModel? device)
        {
            DeviceModel? clickDevice = device ?? CurrentDeviceModel;
            NLogHelper.LogInfo(LogModuleType.File,
                $"{LogDownloadTraceTag} 点击上位机日志下载 deviceSn={clickDevice?.Sn} enabled={IsViplexLogDownloadEnabled} IsDownLoadViplexLog={IsDownLoadViplexLog} deviceVisible={IsLogFileTabContentVisible}");

            if (!TryPickLogSaveFolder(out var folderPath))
            {
                return;
            }

            NLogHelper.LogInfo(LogModuleType.File, $"{LogDownloadTraceTag} 上位机日志已选路径 path={folderPath} 立即入队");
            var taskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_ViplexLog");
            BeginEnqueueLogDownloadAfterPick(
                folderPath,
                "上位机日志",
                (path, sn, alias) =>
                {
                    // One timestamp feeds both the zip name and TaskTime, so the two agree to the
                    // second.
                    var now = DateTime.Now;
                    // The name is the application data folder name, an underscore, a 14-digit
                    // local timestamp and ".zip". The timestamp is a four-digit year followed by
                    // two-digit month, day, 24-hour hour, minute and second.
                    var folderName = $"{CommonAppConfig.DefaultAppDataFolderName}_{now:yyyyMMddHHmmss}.zip";
                    // The zip the download writes there, which the "…" beside the log path opens.
                    ViplexExpressLogFullPath = Path.Combine(path, folderName);
                    // Unlike the other factories, this one also changes view-model state: every
                    // call overwrites ViplexExpressLogFullPath, so it follows the most recently
                    // built task.
                    return new CustomTask
                    {
                        TaskId = Guid.NewGuid().ToString(),
                        TaskType = TaskType.Single,
                        TaskTime = now,
                        DeviceSn = sn,
                        DeviceName = alias,
                        TaskName = taskName,
                        TaskStatus = CustomTaskStatus.InitStatus,
                        TaskContent = iJsonConvert.SerializeObject(new DownLoadLog.DownloadModel
                        {
                            DownloadType = DownLoadLog.DownloadType.上位机日志,
                            FileFolder = path,
                            FileName = folderName,
                        })
                    };
                },
                clickDevice);
        }

        /// <summary>
        /// This command, like the self-check report and play log commands below, can always
        /// execute. Each handler decides for itself whether to go on.
        /// </summary>
        public DelegateCommand<DeviceModel>? ProgramProtocolDownLoadCommand => new DelegateCommand<DeviceModel>(OnProgramProtocolDownLoadCommand, args => true);

        public DelegateCommand<DeviceModel>? SelfCheckReportDownLoadCommand => new DelegateCommand<DeviceModel>(OnSelfCheckReportDownLoadCommand, args => true);

        public DelegateCommand<DeviceModel>? PlayLogDownLoadCommand => new DelegateCommand<DeviceModel>(OnPlayLogDownLoadCommand, args => true);

        /// <summary>
        /// Unlike the other commands, this one can only execute while IsDownLoadFourGLog and
        /// IsSupportFourGLog are both true. Both values are read whenever CanExecute is evaluated.
        /// </summary>
        public DelegateCommand<DeviceModel>? FourGLogDownLoadCommand => new DelegateCommand<DeviceModel>(
            OnFourGLogDownLoadCommand,
            args => IsDownLoadFourGLog && IsSupportFourGLog);

        /// <summary>
        /// 开关四G日志记录开关
        /// </summary>
        public DelegateCommand<object>? ToggleFourGLogRecordCommand => new DelegateCommand<object>(_ => OnToggleFourGLogRecordCommand(), _ => true);

        /// <summary>
        /// Always executable. It is separate from FourGLogDownLoadCommand and is wired to
        /// OnDownloadFourGLogCommand instead.
        /// </summary>
        public DelegateCommand<DeviceModel>? DownloadFourGLogCommand => new DelegateCommand<DeviceModel>(OnDownloadFourGLogCommand, args => true);

        /// <summary>
        /// 节目协议下载命令处理
        /// </summary>
        /// <param name="device">设备信息</param>
        private async void OnProgramProtocolDownLoadCommand(DeviceModel? device)
        {
            // Resolved outside the try block so the catch block can still log the serial.
            DeviceModel? clickDevice = device ?? CurrentDeviceModel;
            try
            {
                NLogHelper.LogInfo("节目协议：开始执行下载命令，设备SN: " + clickDevice?.Sn);

                // A missing device gets the same "no playing program" warning as an empty playback
                // context.
                if (clickDevice == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ProgramProtocol_NoPlayingProgram"), ResultType.Warning, 3);
                    return;
                }

                NLogHelper.LogDebug("节目协议：正在解析设备【" + clickDevice.Sn + "】播放状态");

                // The resolve comes before the folder picker, so the user is never asked for a
                // folder when the device has nothing to download.
                var context = await ProgramProtocolPlaybackResolver.ResolveAsync(clickDevice);
                // When the resource key is missing, the warning falls back to literal text.
                if (!context.CanDownload)
                {
                    NLogHelper.LogInfo("节目协议：设备【" + clickDevice.Sn + "】当前无节目/局部更新可下载，取消下载任务创建");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ProgramProtocol_NoPlayingProgram") ?? "当前暂无节目播放", ResultType.Warning, 3);
                    return;
                }

                NLogHelper.LogInfo($"节目协议：设备【{clickDevice.Sn}】允许下载，identifier: {context.Identifier ?? "null"}，仅局部更新: {context.IsPartialUpdateOnly}");

                if (!TryPickLogSaveFolder(out var folderPath))
                {
                    return;
                }

                // The identifier and display name are copied into locals so the factory captures
                // the values from this one resolution.
                string programIdentifier = context.Identifier;
                string programDisplayName = context.ProgramDisplayName ?? "";
                var taskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_ProgramProtocol") ?? "节目协议";

                BeginEnqueueLogDownloadAfterPick(
                    folderPath,
                    "节目协议",
                    (path, sn, alias) =>
                    {
                        // FileName stays empty for program protocol tasks. The program is
                        // identified only through Identifier.
                        var newTask = new CustomTask
                        {
                            TaskId = Guid.NewGuid().ToString(),
                            TaskType = TaskType.Single,
                            TaskTime = DateTime.Now,
                            DeviceSn = sn,
                            DeviceName = alias,
                            TaskName = taskName,
                            TaskStatus = CustomTaskStatus.InitStatus,
                            TaskContent = iJsonConvert.SerializeObject(new DownLoadLog.DownloadModel
                            {
                                DownloadType = DownLoadLog.DownloadType.节目协议,
                                FileFolder = path,
                                FileName = "",
                                Identifier = programIdentifier,
                            })
                        };
                        NLogHelper.LogInfo($"节目协议：创建下载任务，TaskId: {newTask.TaskId}, 设备SN: {newTask.DeviceSn}, 设备名称: {newTask.DeviceName}, 保存路径: {path}, identifier: {programIdentifier}, 节目名称: {programDisplayName}");
                        return newTask;
                    },
                    clickDevice);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("节目协议：OnProgramProtocolDownLoadCommand异常，设备SN: " + clickDevice?.Sn, ex);
                // Any exception thrown in this method while resolving, picking or enqueueing ends
                // in the same generic load-failure message.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Error, 3);
            }
        }

        /// <summary>
        /// 播放日志下载命令处理
        /// </summary>
        private void OnPlayLogDownLoadCommand(DeviceModel? device)
        {
            DeviceModel? clickDevice = device ?? CurrentDeviceModel;
            try
            {
                NLogHelper.LogInfo("播放日志：开始执行下载命令，设备SN: " + clickDevice?.Sn);

                // On failure, resourceKey names the warning to show; TryValidatePlayLogDevice
                // decides which key each case gets.
                if (!TryValidatePlayLogDevice(clickDevice, out string resourceKey))
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(resourceKey), ResultType.Warning, 3);
                    return;
                }

                // The null-forgiving operator is justified because validation already returned
                // false for a null device.
                var exportViewModel = new PlayLogExportViewModel(clickDevice!);
                var window = new PlayLogExportWindow { DataContext = exportViewModel };
                // No task is queued in two cases: the dialog was cancelled, or it closed with true
                // but left ExportResult null.
                if (window.ShowDialog() != true || exportViewModel.ExportResult == null)
                {
                    NLogHelper.LogInfo("播放日志：用户取消导出或预检未通过，设备SN: " + clickDevice?.Sn);
                    return;
                }

                // The export settings are read into locals for the factory to capture. The save
                // folder comes from this dialog rather than from TryPickLogSaveFolder.
                var exportResult = exportViewModel.ExportResult;
                var taskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_PlayLog") ?? "播放日志";
                DateTime startDate = exportResult.StartDate;
                DateTime endDate = exportResult.EndDate;
                PlayLogExportFormat exportFormat = exportResult.ExportFormat;
                List<string> datesInRange = exportResult.DatesInRange;
                string baseUrl = exportResult.BaseUrl;

                // The play log label and the dialog's SaveFolder go to the same enqueue helper the
                // other downloads use.
                BeginEnqueueLogDownloadAfterPick(
                    exportResult.SaveFolder,
                    "播放日志",
                    (path, sn, alias) =>
                    {
                        // The zip name is built from the alias passed to the factory (or an empty
                        // string when it is null) and the moment the task is created.
                        string zipName = PlayLogDownloadService.BuildZipFileName(alias ?? string.Empty, DateTime.Now);
                        var newTask = new CustomTask
                        {
                            TaskId = Guid.NewGuid().ToString(),
                            TaskType = TaskType.Single,
                            TaskTime = DateTime.Now,
                            DeviceSn = sn,
                            DeviceName = alias,
                            TaskName = taskName,
                            TaskStatus = CustomTaskStatus.InitStatus,
                            TaskContent = iJsonConvert.SerializeObject(new DownLoadLog.DownloadModel
                            {
                                DownloadType = DownLoadLog.DownloadType.播放日志,
                                FileFolder = path,
                                FileName = zipName,
                                PlayLogStartDate = startDate,
                                PlayLogEndDate = endDate,
                                PlayLogExportFormat = exportFormat,
                                PlayLogDates = datesInRange,
                                PlayLogBaseUrl = baseUrl,
                            })
                        };
                        // The logged date count is the number of entries in DatesInRange, which is
                        // the same list serialized into PlayLogDates.
                        NLogHelper.LogInfo($"播放日志：创建下载任务，TaskId: {newTask.TaskId}，设备SN: {newTask.DeviceSn}，保存路径: {path}，日期数: {datesInRange.Count}");
                        return newTask;
                    },
                    clickDevice);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("播放日志：OnPlayLogDownLoadCommand异常，设备SN: " + clickDevice?.Sn, ex);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Error, 3);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. A null device gives
        /// "Device_NotOnline", Disconnect gives "Screen_Offline2", and Error gives
        /// "Device_NotOnline" again. A device without play-log support, or one failing IsSupport,
        /// gives "PlayLog_DeviceNotSupport". For example, a disconnected device that also lacks
        /// play-log support reports the offline key, because status is checked before support.
        /// resourceKey is empty only when true is returned.
        /// </summary>
        private bool TryValidatePlayLogDevice(DeviceModel? device, out string resourceKey)
        {
            resourceKey = string.Empty;
            if (device == null)
            {
                resourceKey = "Device_NotOnline";
                return false;
            }

            if (device.Status == DeviceStatus.Disconnect)
            {
                resourceKey = "Screen_Offline2";
                return false;
            }

            if (device.Status == DeviceStatus.Error)
            {
                resourceKey = "Device_NotOnline";
                return false;
            }

            if (!device.GetIsSupportPlayLog() || !device.IsSupport())
            {
                resourceKey = "PlayLog_DeviceNotSupport";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 自检报告下载命令处理
        /// </summary>
        private async void OnSelfCheckReportDownLoadCommand(DeviceModel? device)
        {
            DeviceModel? clickDevice = device ?? CurrentDeviceModel;
            try
            {
                NLogHelper.LogInfo("自检报告：开始执行下载命令，设备SN: " + clickDevice?.Sn);

                // Unlike the program protocol and play log handlers, no device check comes before
                // the folder picker. A null clickDevice is passed straight on to
                // BeginEnqueueLogDownloadAfterPick.
                if (!TryPickLogSaveFolder(out var folderPath))
                {
                    return;
                }

                var taskName = ResourceDictionaryManager.GetResource("TaskCenter_Type_SelfCheckReport") ?? "自检报告";

                BeginEnqueueLogDownloadAfterPick(
                    folderPath,
                    "自检报告",
                    (path, sn, alias) =>
                    {
                        // FileName is empty and no identifier is set, so the task carries only the
                        // type, folder and device.
                        var newTask = new CustomTask
                        {
                            TaskId = Guid.NewGuid().ToString(),
                            TaskType = TaskType.Single,
                            TaskTime = DateTime.Now,
                            DeviceSn = sn,
                            DeviceName = alias,
                            TaskName = taskName,
                            TaskStatus = CustomTaskStatus.InitStatus,
                            TaskContent = iJsonConvert.SerializeObject(new DownLoadLog.DownloadModel
                            {
                                DownloadType = DownLoadLog.DownloadType.自检报告,
                                FileFolder = path,
                                FileName = ""
                            })
                        };
                        NLogHelper.LogInfo($"自检报告：创建下载任务，TaskId: {newTask.TaskId}，设备SN: {newTask.DeviceSn}，设备名称: {newTask.DeviceName}，保存路径: {path}");
                        return newTask;
                    },
                    clickDevice);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("自检报告：OnSelfCheckReportDownLoadCommand异常，设备SN: " + clickDevice?.Sn, ex);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Error, 3);
            }
        }

        public override void OnLoaded()
        {
            base.OnLoaded();

            // Every load resets the label to the localized "current play" text followed by "：--"
            // and disables the download. Values from an earlier load therefore stay hidden until a
            // refresh replaces them.
            string currentPlayText = ResourceDictionaryManager.GetResource("Debug_CurrentPlay") ?? "当前播放";
            CurrentPlayingProgramName = currentPlayText + "：--";
            CanDownloadProgramProtocol = false;
            // The refresh runs only when the device supports program protocol and is Connected.
            // Otherwise the placeholder stays and CanDownloadProgramProtocol stays false.
            if (IsSupportDownLoadProgramProtocol && CurrentDeviceModel != null && CurrentDeviceModel.Status == DeviceStatus.Connected)
            {
                OnRefreshProgramProtocolName(null);
                NLogHelper.LogInfo("设备 " + CurrentDeviceModel?.Sn + " 支持节目协议，刷新节目协议名称");
            }
            else
            {
                NLogHelper.LogInfo("设备 " + CurrentDeviceModel?.Sn + " 不支持节目协议，不刷新节目协议名称");
            }

            // Removing the handler before adding it keeps repeated OnLoaded calls from stacking
            // duplicate OnTaskStatusChanged handlers on the DownloadTaskManager instance.
            DownloadTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            DownloadTaskManager.GetInstance().TaskStatusChanged += OnTaskStatusChanged;
        }
    }
}
