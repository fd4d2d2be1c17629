/*
 * Drives the debug page's device switches and its log-download entry points. ADB, RS-485 and the
 * play service are each read or set through ToolsService callbacks, and a TaskCompletionSource
 * turns each callback into a Task<bool>. Every set attempt shows a ResultBox tip and is reported
 * through TrackDebugSwitchResult. The partial-update file list is fetched only for an online
 * device and kept as one joined string in PartialRefresh. Log downloads run in order: a folder is
 * picked, BeginEnqueueLogDownloadAfterPick takes a snapshot of the device identity, then
 * EnqueueLogDownloadAfterPickAsync checks the folder off the UI thread, queues the task and posts
 * the results back to the UI.
 */
using Base.MessageCenter;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.FrameRouter.Service;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.JTTraffic;
using Brireria.Core.Device;
using Brireria.Core.Device.Control.Tools.Model;
using Brireria.Core.Device.DownLoadLog;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.Base.Threading;
using Brireria.UI.TaskCenter;
using Brireria.UI.TaskCenter.ViewModel;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using SettingsOperationType = Brireria.Base.TrackingPoint.Models.Enums.SettingsOperationType;
using PlayServiceSetModel = Brireria.Core.Device.Control.Tools.Model.PlayServiceSetModel;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 调试工具页面ViewModel
    /// </summary>
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        #region ADB调试

        /// <summary>
        /// 设置ADB开关状态
        /// </summary>
        /// <param name="isDebugADBChecked"></param>
        /// <returns></returns>
        private Task<bool> SetADBState(bool isDebugADBChecked)
        {
            // The returned task completes only when the service invokes the callback. If the
            // callback never runs, anything awaiting it waits indefinitely. Each branch below
            // calls SetResult exactly once.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var adbModel = new ADBModel();
            // Maps the switch state onto the ADBModel constants: true sends USB_AVAILABLE and
            // false sends USB_UNAVAILABLE.
            adbModel.Value = isDebugADBChecked
                ? ADBModel.USB_AVAILABLE
                : ADBModel.USB_UNAVAILABLE;


            ToolsService.Instance.SetADBStateInfo(adbModel, (result) =>
            {
                // A null result counts as failure, so tracking and the failure tip still run when
                // the service returns nothing.
                bool succeed = result != null && result.IsSuccess;
                // Tracking runs before the tip for both outcomes. For example, a failed attempt to
                // enable records DebugADBOn with the failure text.
                TrackDebugSwitchResult(SettingsOperationType.DebugADBOn, SettingsOperationType.DebugADBOff, isDebugADBChecked, succeed);
                if (!succeed)
                {
                    NLogHelper.LogError("设置ADB开关状态失败！");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Fail);
                    tcs.SetResult(false);
                    return;
                }

                // 成功
                NLogHelper.LogDebug("设置ADB开关状态成功");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                tcs.SetResult(true);
            });


            return tcs.Task;
        }
        #endregion

        #region 485调试
        /// <summary>
        /// 485调试响应事件
        /// </summary>
        public DelegateCommand<DeviceModel> Debug485Command
        {
            get
            {
                // Every read of the property builds a new command instance. CanExecute always
                // returns true.
                return new DelegateCommand<DeviceModel>((device) => OnDebug485Command(device), (args) => true);
            }
        }

        private void OnDebug485Command(DeviceModel device)
        {
            // The bound IsDebug485Checked decides the state, not the device argument. The returned
            // task is not awaited, so the user sees the outcome only through the ResultBox tip.
            Set485State(IsDebug485Checked);
        }

        /// <summary>
        /// 获取当前485开关状态
        /// 开关切换时如果机芯无响应，界面会一直卡死在调试工具页面无法操作，所以给用户操作
        /// 正确反馈机芯反馈之前人为设置开关状态
        /// </summary>
        /// <returns></returns>
        private Task<bool> Get485State()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            ToolsService.Instance.GetSerial485StateInfo((result) =>
            {
                // Defaults the switch to on before looking at the result. On a failed readback,
                // null data or an unrecognized value, both the switch and the returned value stay
                // true. For example, a Value matching neither constant logs an error and returns
                // true.
                IsDebug485Checked = true;
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("回读485串口成功！");
                    if (result.Data.Value == Serial485Model.SERIAL_485_ENABLE)
                    {
                        IsDebug485Checked = true;
                    }
                    else if (result.Data.Value == Serial485Model.SERIAL_485_DISABLE)
                    {
                        IsDebug485Checked = false;
                    }
                    else
                    {
                        NLogHelper.LogError($"485串口数据异常！Value={result.Data.Value}");
                    }
                }
                else
                {
                    NLogHelper.LogError("回读485串口失败！");
                }
                // Returns the property as it stands after the update, so callers get the same
                // value the UI shows.
                tcs.SetResult(IsDebug485Checked);
            });
            return tcs.Task;
        }

        /// <summary>
        /// 设置485开关状态
        /// </summary>
        /// <param name="isDebug485Checked">开关状态Checked，true:ON false:OFF</param>
        /// <returns></returns>
        private Task<bool> Set485State(bool isDebug485Checked)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var serial485Model = new Serial485Model();
            // true sends SERIAL_485_ENABLE and false sends SERIAL_485_DISABLE.
            serial485Model.Value = isDebug485Checked
                ? Serial485Model.SERIAL_485_ENABLE
                : Serial485Model.SERIAL_485_DISABLE;
            ToolsService.Instance.SetSerial485StateInfo(serial485Model, (result) =>
            {
                bool succeed = result != null && result.IsSuccess;
                // Passes the requested state, so the On or Off tracking type follows what was
                // asked for, whatever the device answered.
                TrackDebugSwitchResult(SettingsOperationType.Debug485On, SettingsOperationType.Debug485Off, isDebug485Checked, succeed);
                if (!succeed)
                {
                    NLogHelper.LogError("设置485串口状态失败！");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Fail);
                    tcs.SetResult(false);
                    return;
                }

                // 成功
                NLogHelper.LogDebug("设置485串口状态成功");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }
        #endregion

        #region PlayService服务调试
        /// <summary>
        /// 输入播放服务开关
        /// </summary>
        public bool PlayServiceEnable
        {
            get { return _playServiceEnable; }
            set { SetProperty(ref _playServiceEnable, value, true); }
        }

        /// <summary>
        /// PlayService服务调试响应事件
        /// </summary>
        public DelegateCommand<DeviceModel> DebugPlayServiceCommand
        {
            get
            {
                return new DelegateCommand<DeviceModel>((device) => OnDebugPlayServiceCommand(device), (args) => true);
            }
        }

        private void OnDebugPlayServiceCommand(DeviceModel device)
        {
            // The switch has already changed when the command runs. Its new value picks start or
            // stop, so a checked switch calls StartPlayService.
            if (IsDebugPlayServiceChecked)
            {
                StartPlayService();
            }
            else
            {
                StopPlayService();
            }

        }

        /// <summary>
        /// 获取当前PlayService开关状态
        /// 开关切换时如果机芯无响应，界面会一直卡死在调试工具页面无法操作，所以给用户操作
        /// 正确反馈机芯反馈之前人为设置开关状态
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetPlayServiceState()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            ToolsService.Instance.GetPlayServiceStateInfo((result) =>
            {
                // Same default-to-on rule as the 485 readback. A failure, wrong data type or
                // missing service entry all leave the switch checked.
                IsDebugPlayServiceChecked = true;
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("回读PlayService状态成功！");

                    // Data must be a PlayServiceListModel. Any other type is logged and leaves the
                    // default in place.
                    if (result.Data is PlayServiceListModel playServiceListModel)
                    {
                        // Only the first entry named PLAYSERVICE_NAME counts. If no entry matches,
                        // the state is not changed.
                        var playServiceInfo = playServiceListModel.ServiceInfos.FirstOrDefault(s => s.ServiceName == PlayServiceSetModel.PLAYSERVICE_NAME);
                        if (playServiceInfo != null)
                        {
                            NLogHelper.LogDebug($"playServiceInfo.State = {playServiceInfo.State}");
                            // Any state other than SERVICE_STATE_START is treated as off.
                            if (playServiceInfo.State == ServiceModel.SERVICE_STATE_START)
                            {
                                IsDebugPlayServiceChecked = true;
                            }
                            else
                            {
                                IsDebugPlayServiceChecked = false;
                            }
                        }
                    }
                    else
                    {
                        NLogHelper.LogError($"PlayService数据异常！Data is Not PlayServiceListModel");
                    }
                }
                else
                {
                    NLogHelper.LogError("回读PlayService状态失败！");
                }
                tcs.SetResult(IsDebugPlayServiceChecked);
            });
            return tcs.Task;
        }

        /// <summary>
        /// 开启播放服务
        /// </summary>
        /// <returns></returns>
        private Task<bool> StartPlayService()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var playServiceEnable = new PlayServiceSetModel();
            // Start and stop both address the service only by the PLAYSERVICE_NAME constant.
            playServiceEnable.ServiceName = PlayServiceSetModel.PLAYSERVICE_NAME;
            ToolsService.Instance.StartPlayServiceStateInfo(playServiceEnable, (result) =>
            {
                bool succeed = result != null && result.IsSuccess;
                // Hard-codes true because this path always starts the service, so tracking records
                // PlayerServiceOn.
                TrackDebugSwitchResult(SettingsOperationType.PlayerServiceOn, SettingsOperationType.PlayerServiceOff, true, succeed);
                if (!succeed)
                {
                    NLogHelper.LogError("开启PlayService失败！");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Fail);
                    tcs.SetResult(false);
                    return;
                }

                // 成功
                NLogHelper.LogDebug("开启PlayService成功");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }

        /// <summary>
        /// 关闭播放服务
        /// </summary>
        /// <returns></returns>
        private Task<bool> StopPlayService()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var playServiceEnable = new PlayServiceSetModel();
            playServiceEnable.ServiceName = PlayServiceSetModel.PLAYSERVICE_NAME;

            ToolsService.Instance.StopPlayServiceStateInfo(playServiceEnable, (result) =>
            {
                bool succeed = result != null && result.IsSuccess;
                // Hard-codes false, so tracking records PlayerServiceOff whether or not the stop
                // succeeded.
                TrackDebugSwitchResult(SettingsOperationType.PlayerServiceOn, SettingsOperationType.PlayerServiceOff, false, succeed);
                if (!succeed)
                {
                    NLogHelper.LogError("停止PlayService失败！");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Fail);
                    tcs.SetResult(false);
                    return;
                }

                // 成功
                NLogHelper.LogDebug("停止PlayService成功");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }
        #endregion

        private static void TrackDebugSwitchResult(SettingsOperationType enableType,
            SettingsOperationType disableType,
            bool enable,
            bool isSuccess)
        {
            // Picks the type from the requested state and the label from the outcome. For example,
            // enable=false with isSuccess=true records disableType with "成功".
            SettingsTrackingHelper.Track(enable ? enableType : disableType, isSuccess ? "成功" : "失败");
        }

        /// <summary>
        /// 上次更新的程序文件
        /// </summary>
        public string PartialRefresh
        {
            get => partialRefresh;
            set => SetProperty(ref partialRefresh, value);
        }

        /// <summary>
        /// 更新上次更新文件列表
        /// </summary>
        public void UpdataPorgramList()
        {
            // The property pattern rejects both a null device and any status other than Online. In
            // that case no request is sent and no message is shown.
            if (CurrentDeviceModel is not { Status: DeviceStatus.Online })
            {
                return;
            }

            PartialUpdateService.Instance.GetPartialUpdate(result =>
            {
                // The outer response and the inner Data must both report IsSuccess. If either is
                // false or null, the code falls through to the read-error tip.
                if (result is { IsSuccess: true } && result.Data is { IsSuccess: true })
                {
                    var data = result.Data;
                    // An empty list returns quietly and leaves PartialRefresh holding its previous
                    // value.
                    if (data.FileNames.Length > 0)
                    {
                        // 保存为字符串，用顿号分隔
                        var sortedList = result.Data.FileNames.Order();
                        // Order() sorts ascending, so FileNames {"b.so","a.apk"} becomes
                        // "a.apk、b.so".
                        PartialRefresh = string.Join("、", sortedList);
                        NLogHelper.LogDebug($"获取到更新文件列表：{PartialRefresh}");
                    }
                    
                    return;
                }
                
                // The tip runs only when either success flag is missing or false. A successful but
                // empty reply never shows it.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ReadErrorState"), ResultType.Fail);
                NLogHelper.LogDebug("回读失败：读取局部更新失败");
            });
        }

        /// <summary>
        /// 一键还原点击事件
        /// </summary>
        public ICommand RevertMainCommand
        {
            get
            {
                // Rebuilt on each read, always executable. The command argument is passed along
                // but not used by the handler.
                return new DelegateCommand<object>(obj => { OnRevertMain(obj); }, arg => { return true; });
            }
        }

        /// <summary>
        /// 一键还原
        /// </summary>
        /// <param name="obj"></param>
        private void OnRevertMain(object obj)
        {
            // Only navigates the main router to the settings page. Nothing on the device is
            // reverted here.
            RouterManager.Instance.MainBasePageRouter.NavigateTo(MainBasePageRouterName.SettingPage);
        }

        /// <summary>
        /// 路径选完后再入队日志下载任务。
        /// </summary>
        private void BeginEnqueueLogDownloadAfterPick(string selectedPath, string traceAction, Func<string, string, string, CustomTask> createTask, DeviceModel bindDevice = null)
        {
            // An explicitly bound device takes priority over the currently selected one.
            var deviceModel = bindDevice ?? CurrentDeviceModel;
            if (deviceModel == null || string.IsNullOrEmpty(selectedPath))
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload,
                    $"{LogDownloadTraceTag} {traceAction}入队中止 deviceNull={deviceModel == null} path={selectedPath}");
                return;
            }

            // The serial number and alias are copied before the async work starts, so a later
            // change of CurrentDeviceModel cannot affect the queued task. Null values become empty
            // strings.
            var sessionSn = deviceModel.Sn ?? string.Empty;
            var sessionName = deviceModel.AliasName ?? string.Empty;
            var selected = selectedPath;
            // Fire-and-forget: the task is discarded, which is why the async method catches and
            // logs all exceptions itself.
            _ = EnqueueLogDownloadAfterPickAsync(selected, sessionSn, sessionName, traceAction, createTask);
        }

        private async Task EnqueueLogDownloadAfterPickAsync(
            string path,
            string deviceSn,
            string deviceName,
            string traceAction,
            Func<string, string, string, CustomTask> createTask)
        {
            try
            {
                // The existence check runs on the thread pool. Because of ConfigureAwait(false),
                // the code after it may not run on the UI thread.
                var exists = await Task.Run(() => Directory.Exists(path)).ConfigureAwait(false);

                if (!exists)
                {
                    NLogHelper.LogWarn(LogModuleType.LogDownload,
                        $"{LogDownloadTraceTag} {traceAction}入队中止 pathExists=false path={path} deviceSn={deviceSn}");
                    return;
                }

                // The factory receives the arguments in the order path, device serial, device
                // name.
                var task = createTask(path, deviceSn, deviceName);
                // 异步化避免阻塞 UI
                await Task.Run(() => DownloadTaskManager.GetInstance().AddTask(task)).ConfigureAwait(false);

                NLogHelper.LogInfo(LogModuleType.LogDownload,
                    $"{LogDownloadTraceTag} {traceAction}入队 taskId={task.TaskId} deviceSn={task.DeviceSn} path={path}");

                // LogPath and the message are bound to the UI, so they are marshalled back through
                // the dispatcher at low priority.
                UiDispatcherProvider.Post(() =>
                {
                    LogPath = path;
                    // Asks the task center to show itself on the log-save tab once the task is
                    // queued.
                    MessageCenter.Instance.Publish(this, new MessageEventArgs("DownLoadTaskCenterShowMessage", TableItemIndex.ItemLogSaveDlg), DispatcherPriority.DataBind);
                }, UiDispatchPriority.Low);
            }
            catch (Exception ex)
            {
                // Failures in the factory, AddTask or the dispatch post are only logged. The user
                // gets no tip and the exception is not rethrown.
                NLogHelper.LogError(LogModuleType.LogDownload,
                    $"{LogDownloadTraceTag} {traceAction}入队异常 path={path} deviceSn={deviceSn}", ex);
            }
        }

        /// <summary>
        /// 选择日志保存路径
        /// </summary>
        /// <returns></returns>
        private bool TryPickLogSaveFolder(out string folderPath)
        {
            // Assigns the out parameter first so every return path leaves it set, with an empty
            // value on failure.
            folderPath = "";

            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Multiselect = false,
                Title = ResourceDictionaryManager.GetResource("SavePath")
            };

            // Reopens at the last saved folder if it still exists; otherwise the dialog starts on
            // the desktop.
            if (!string.IsNullOrEmpty(LogPath) && Directory.Exists(LogPath))
            {
                dialog.InitialDirectory = LogPath;
            }
            else
            {
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // Cancelling, or any other non-Ok result, is logged as a user cancel and returns
            // false.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                NLogHelper.LogInfo(LogModuleType.LogDownload, $"{LogDownloadTraceTag} 用户取消选择保存路径");
                return false;
            }

            // A null FileName is treated as empty and whitespace is trimmed, so a blank selection
            // fails the check below.
            folderPath = (dialog.FileName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(folderPath))
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload, $"{LogDownloadTraceTag} 文件夹选择结果为空");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 选择日志保存路径并持久化配置
        /// </summary>
        /// <returns>选择的保存路径，选择失败返回null</returns>
        private string SelectLogSavePath()
        {
            if (!TryPickLogSaveFolder(out var selectedPath))
            {
                return null;
            }

            // The picker result is not checked for existence, so a folder that does not exist is
            // rejected here and null is returned.
            if (!Directory.Exists(selectedPath))
            {
                NLogHelper.LogError(LogModuleType.LogDownload, "选择的保存路径无效: " + selectedPath);
                return null;
            }

            // Storing the path makes TryPickLogSaveFolder open at this folder next time.
            LogPath = selectedPath;
            // The tracking event carries the chosen folder path as its value.
            SettingsTrackingHelper.Track(SettingsOperationType.DebugLog, selectedPath);
            return selectedPath;
        }

        #region 设备日志下载

        /// <summary>
        /// 设备日志下载（一键收集日志）响应事件
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceSysLogDownLoad2Command
        {
            get
            {
                // New instance per read, always executable.
                return new DelegateCommand<DeviceModel>((device) => OnDeviceSysLogDownLoad2Command(device), (args) => true);
            }
        }

        /// <summary>
        /// device is dereferenced for Sn and AliasName, so it must not be null.
        /// </summary>
        internal static CustomTask BuildLogDownloadTask(DeviceModel device, string selectedPath, DownLoadLog.DownloadType downloadType, string taskName)
        {
            var task = new CustomTask();
            // A fresh GUID gives every call a distinct TaskId, even for the same device and
            // folder.
            task.TaskId = Guid.NewGuid().ToString();
            task.TaskType = TaskType.SysLog;
            // Stamped with the local time at the moment the task is built, not when it is queued.
            task.TaskTime = DateTime.Now;
            task.DeviceSn = device.Sn;
            task.DeviceName = device.AliasName;
            task.TaskName = taskName;
            // The download type and target folder are stored as serialized JSON in TaskContent
            // rather than as typed fields.
            task.TaskContent = iJsonConvert.SerializeObject(new DownLoadLog.DownloadModel
            {
                DownloadType = downloadType,
                FileFolder = selectedPath,
                FileName = ""
            });
            // New tasks start in the Waiting state.
            task.TaskStatus = CustomTaskStatus.Waiting;

            return task;
        }

        #endregion
    }
}
