/*
 * Reacts to device selection, logout and status changes in the device tree. It keeps the
 * debug-tools tabs in line with the selected device and holds the commands for the config dialog,
 * clearing the system log and downloading the software log. On a selection, it saves the old
 * device's state and points LogService and ToolsService at the new device. It then recomputes the
 * online and capability flags and loads data for the active tab through RefreshActiveTabData,
 * which dispatches to the per-tab loaders. Last, it falls back to the LogFile tab when the active
 * tab is not usable and may request the login window. The router hook OnNavigatedTo can force the
 * LogFile tab through ResetToLogFileTab, which suppresses the login prompt for the next selection
 * only.
 */
using Base.MessageCenter;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json.Linq;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Device.Log;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Device.Log.Model;
using Brireria.Core.Device.Log.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Toolsmenu.View;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 软件日志界面
    /// </summary>
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel, IRouterViewModelLifecycle
    {
        /// <summary>
        /// 监听左侧的设备选择
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // The pattern match both checks that the item is a device node and binds it; any other
            // tree item, or a device node without a DeviceModel, goes to the else branch, which
            // clears the selection flags.
            if (model is TreeDeviceItemModel treeDeviceItem &&
                treeDeviceItem.DeviceModel != null)
            {
                HasSelectedDevice = true;
                NLogHelper.LogDebug($"设备切换(调试工具)为{model.Name}");
                // The previous device's state is saved before CurrentDeviceModel is overwritten,
                // and is paired with the RestoreDeviceState call further down for the new serial;
                // on the first selection there is nothing to save.
                if (CurrentDeviceModel != null)
                {
                    SaveCurrentDeviceState();
                }
                CurrentDeviceModel = treeDeviceItem.DeviceModel;
                // Both singleton services keep their own current device, so they are switched
                // here, before any tab loader below sends requests.
                LogService.Instance.SetDeviceModel(CurrentDeviceModel);
                ToolsService.Instance.SetDeviceModel(CurrentDeviceModel);
                // Only an Online device counts as valid; UnLogin, offline and other statuses all
                // leave ValidDevice false.
                ValidDevice = CurrentDeviceModel.Status == DeviceStatus.Online;
                RefreshLogAvailabilityBindings();
                // This runs before the tab fallback checks below, so data is loaded for whichever
                // tab was active at this point, even if that tab is replaced by LogFile a few
                // steps later.
                RefreshActiveTabData();

                // The program protocol name is requested only for an Online device whose
                // capability check passes; in every other case the protocol download is switched
                // off.
                if (CurrentDeviceModel != null &&
                    CurrentDeviceModel.Status == DeviceStatus.Online &&
                    CurrentDeviceModel.GetIsSupportDownLoadProgramProtocol())
                {
                    // 请求接口获取节目协议名称
                    OnRefreshProgramProtocolName(null);
                    NLogHelper.LogInfo($"设备 {CurrentDeviceModel?.Sn} 支持节目协议，刷新节目协议名称");
                }
                else
                {
                    CanDownloadProgramProtocol = false;
                    NLogHelper.LogInfo($"设备 {CurrentDeviceModel?.Sn} 不支持节目协议，不刷新节目协议名称");
                }


                //获取软件状态
                RestoreDeviceState(CurrentDeviceModel.Sn);
                #region 获取软件版本状态

                // The search box is cleared before the list reloads, so a filter typed for the
                // previous device does not hide entries of the new one.
                SearchText = String.Empty;  // 清空搜索框的内容
                // _deviceApkInstallingStatus is keyed by serial number; a missing entry counts as
                // not installing, so the list loads, and only an entry set to true skips the
                // reload.
                if (!(_deviceApkInstallingStatus.TryGetValue(CurrentDeviceModel.Sn, out bool isInstalling) && isInstalling))
                {
                    // 调用刷新列表逻辑
                    LoadInstalledSoftwareList();
                }
                else
                {
                    NLogHelper.LogDebug($"设备 {CurrentDeviceModel.Sn} 正在安装APK，跳过列表刷新");
                }
                #endregion 获取软件版本状态
                // SSH availability comes from IsDeviceSupportDebugToolsSsh, while the file manager
                // is limited to the 迅屏 device type.
                CanUseDeviceSSH = IsDeviceSupportDebugToolsSsh(treeDeviceItem.DeviceModel);
                CanUseDeviceFileManager = treeDeviceItem.DeviceModel.DeviceType == DeviceType.迅屏;

                // The real-time log session of the previous device is stopped and reset first, and
                // then the view is told to re-read IsShowRealTimeLogTab for the new device.
                InitRTLog();
                RaisePropertyChanged("IsShowRealTimeLogTab");
                // First fallback: the real-time log tab is hidden for this device, so the view is
                // sent to the log file tab.
                if (ActiveTab == DebugToolsTab.RealTimeLog && !IsShowRealTimeLogTab)
                {
                    ActiveTab = DebugToolsTab.LogFile;
                    IsSelectedLogfile = true;
                    // The message asks the view to select the log file tab itself and is published
                    // with DataBind dispatcher priority.
                    MessageCenter.Instance.Publish(this, new MessageEventArgs("DebugTools_SwitchToLogFileTab"), DispatcherPriority.DataBind);
                }
                // Second fallback: each restricted tab needs its own feature flag (where it has
                // one), its visibility flag and a high-level login. For example, if the SSH tab is
                // active and the new device is neither 迅屏 nor a 鸿蒙前屏 with SSH enabled,
                // CanUseDeviceSSH is false and the view moves to LogFile. The LogFile tab has no
                // condition, so it is the fallback target.
                if (ActiveTab == DebugToolsTab.RealTimeLog && (!IsShowRealTimeLogTab || !IsRealTimeLogTabVisible || !IsHighLevelLogin) ||
                    ActiveTab == DebugToolsTab.FileManager && (!CanUseDeviceFileManager || !IsFileManagerTabVisible || !IsHighLevelLogin) ||
                    ActiveTab == DebugToolsTab.UserSoftware && (!IsUserSoftwareTabVisible || !IsHighLevelLogin) ||
                    ActiveTab == DebugToolsTab.Ssh && (!CanUseDeviceSSH || !IsSshTabVisible || !IsHighLevelLogin))
                {
                    ActiveTab = DebugToolsTab.LogFile;
                    IsSelectedLogfile = true;
                    MessageCenter.Instance.Publish(this, new MessageEventArgs("DebugTools_SwitchToLogFileTab"), DispatcherPriority.DataBind);
                }

                // SetIsSupport may navigate the frame to the update page when the device version
                // is not supported.
                SetIsSupport();
                RefreshLogAvailabilityBindings();
                NLogHelper.LogDebug("设备切换(调试工具)完成");

                // The callback is empty; the return value is used only to decide whether a login
                // prompt is shown below.
                bool isAutoLogining = DeviceListService.Instance.CheckDeviceIsAutoLoginingAndCallback(CurrentDeviceModel.Sn, (lsuuess) => { }, "debugtools");
                // The login window is requested only when all four hold: the device is UnLogin, no
                // auto-login is running, the active tab is not LogFile, and the selection did not
                // come through the log-download entry.
                if (CurrentDeviceModel.Status == DeviceStatus.UnLogin &&
                !isAutoLogining
                && ActiveTab != DebugToolsTab.LogFile
                && !_suppressLoginPromptForLogDownloadEntry)
                {
                    MessageCenter.Instance.Publish(this, new MessageEventArgs("ShowLoginWindow", CurrentDeviceModel), DispatcherPriority.DataBind);
                }

                // The suppress flag is one-shot: it is cleared after every selection, so later
                // selections prompt for login again.
                _suppressLoginPromptForLogDownloadEntry = false;
                UpdateTaskRunningVisibility();
                UpdateInstallationOverlay();
                UpdateSoftwareOperationOverlay();
                // When SFConfig is null the whole expression falls back to true.
                IsSupportConfig485 = treeDeviceItem.DeviceModel.SFConfig?.ConfigInfo.SensorBoard.IsSupportConfig485Occupied ?? true;

            }
            else
            {
                // With no device selected, IsSupport goes back to true so an earlier
                // unsupported-version state does not stay on screen.
                HasSelectedDevice = false;
                ValidDevice = false;
                IsSupport = true;
                RefreshLogAvailabilityBindings();
                NLogHelper.LogDebug("非设备不处理");
            }
        }

        /// <summary>
        /// Resets the real-time log to its defaults (port 8000, type 0, empty keyword, empty
        /// buffer) after stopping the service. It is called on selection, on logout of the current
        /// device and when a device leaves Online.
        /// </summary>
        private void InitRTLog()
        {
            StopRealTimeLogService();
            IsRealTimeLogRunning = false;
            RealTimeLogPort = 8000;
            RealTimeLogType = 0;
            RealTimeLogSearchKeyword = string.Empty;
            ClearAllRealTimeLogs();
        }

        /// <summary>
        /// 监听设备退出登录
        /// </summary>
        /// <param name="treeDeviceItemModel"></param>
        protected override void OnTreeDeviceItemLogout(TreeDeviceItemModel treeDeviceItemModel, DeviceStatus oldDeviceStatus)
        {
            // Reacts only when the logged-out item is the current device. Because both sides use
            // null-conditional access, a null item also matches when no device is selected, and
            // the inner check then resets the state.
            if (treeDeviceItemModel?.SN == CurrentDeviceModel?.Sn)
            {
                // An item that is still Online keeps its state; any other status disables the tabs
                // and stops the real-time log.
                if (treeDeviceItemModel == null || treeDeviceItemModel.Status != DeviceStatus.Online)
                {
                    ValidDevice = false;
                    IsSupport = true;
                    RefreshLogAvailabilityBindings();
                    InitRTLog();
                }
            }
        }

        /// <summary>
        /// After the base handler runs, ValidDevice follows the status of the device passed in; no
        /// serial comparison is made in this method.
        /// </summary>
        protected override void OnTreeDeviceItemStatusChanged(DeviceModel device)
        {
            // 调用基类方法
            base.OnTreeDeviceItemStatusChanged(device);
            if (device.Status == DeviceStatus.Online)
            {
                ValidDevice = true;
            }
            else
            {
                ValidDevice = false;
                // Leaving Online also ends any real-time log session through InitRTLog.
                InitRTLog();
            }

            RefreshLogAvailabilityBindings();
        }

        /// <summary>
        /// 判断前屏版本是否支持
        /// </summary>
        public void SetIsSupport()
        {
            // IsSupport defaults to true, so a missing device, a non-Online device or an unknown
            // Version never leads to the update page; only an Online device with a Version can be
            // flagged as unsupported.
            IsSupport = true;
            if (CurrentDeviceModel == null ||
                CurrentDeviceModel.Status != DeviceStatus.Online ||
                CurrentDeviceModel.Version == null)
            {
                return;
            }
            IsSupport = CurrentDeviceModel.IsSupport();
            RefreshLogAvailabilityBindings();
            if (!IsSupport)
            {
                try
                {
                    // NeedUpdatePate is navigated to as a relative URI; when Frame is null the
                    // navigation is skipped, and a navigation error is logged rather than thrown.
                    Frame?.Navigate(new Uri(NeedUpdatePate, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("跳转不支持页面错误", ex);
                }
            }
        }

        #region 日志信息
        /// <summary>
        /// 加载用户软件页数据
        /// </summary>
        private void LoadUserSoftwareData()
        {
            // Reads the ADB and 485 switch states for an Online device, and reads the play service
            // state only when SFConfig exists and reports the capability.
            if (CurrentDeviceModel != null &&
                CurrentDeviceModel.Status == DeviceStatus.Online)
            {
                GetADBState();  // ADB调试 获取状态
                Get485State();  // 485调试 获取状态
                // The assignment inside the condition stores the capability in PlayServiceEnable.
                // When SFConfig is null, the short-circuit skips the assignment and
                // PlayServiceEnable keeps its previous value.
                if (CurrentDeviceModel.SFConfig != null &&
                    (PlayServiceEnable = CurrentDeviceModel.SFConfig.ConfigInfo.PlayServiceEnable.IsSupport))
                {
                    GetPlayServiceState();  // 播放服务 获取状态
                }
            }
            else
            {
                ValidDevice = false;
                NLogHelper.LogDebug("非在线设备不处理");
            }
        }

        /// <summary>
        /// Returns true for a non-null device whose status is Online; Online is the only status
        /// checked.
        /// </summary>
        private bool IsDeviceOnlineAndLoggedIn()
        {
            return CurrentDeviceModel != null && CurrentDeviceModel.Status == DeviceStatus.Online;
        }

        /// <summary>
        /// 迅屏 always qualifies; 鸿蒙前屏 qualifies only when its DevService config reports IsSSH or
        /// IsSSH_SYS, with a missing config counting as false; every other device type returns
        /// false.
        /// </summary>
        private static bool IsDeviceSupportDebugToolsSsh(brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            if (deviceModel.DeviceType == brireria.Core.Device.Model.Device.DeviceType.迅屏)
                return true;

            if (deviceModel.DeviceType == brireria.Core.Device.Model.Device.DeviceType.鸿蒙前屏)
            {
                var devService = deviceModel.SFConfig?.ConfigInfo?.DevService;
                return devService != null && (devService.IsSSH || devService.IsSSH_SYS);
            }

            return false;
        }

        /// <summary>
        /// The suppress flag is set before the switch, so the next OnTreeItemSelectChanged skips
        /// the login prompt. The log tab data is then refreshed at once without waiting for a tab
        /// change.
        /// </summary>
        public void ResetToLogFileTab()
        {
            _suppressLoginPromptForLogDownloadEntry = true;
            ActiveTab = DebugToolsTab.LogFile;
            IsSelectedLogfile = true;
            MessageCenter.Instance.Publish(this, new MessageEventArgs("DebugTools_SwitchToLogFileTab"), DispatcherPriority.DataBind);
            RefreshLogTabData();
        }

        /// <summary>
        /// 路由导航到本页：设备树的日志下载入口带 ResetToLogFileTab 参数，切到日志文件页
        /// </summary>
        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            // Only a boxed bool true triggers the reset; a missing key, false or a value of
            // another type such as the string "true" leaves the active tab as it is.
            if (parameter != null && parameter.TryGetValue(ResetToLogFileTabParameterKey, out var reset) && reset is true)
            {
                ResetToLogFileTab();
            }
        }

        public void OnPageShow()
        {
        }

        public void OnPageHide()
        {
        }

        /// <summary>
        /// Navigation away from this page is never blocked.
        /// </summary>
        public bool CanNavigatedAway() => true;

        public void OnNavigatedAway()
        {
        }

        /// <summary>
        /// ActiveTab is assigned only when it differs, but the data refresh always runs, so
        /// clicking the current tab again reloads its data.
        /// </summary>
        public void OnTabChanged(DebugToolsTab tab)
        {
            if (ActiveTab != tab)
            {
                ActiveTab = tab;
            }
            RefreshActiveTabData();
        }

        /// <summary>
        /// Does nothing without a device. The FileManager tab has no case here, so switching to it
        /// loads nothing through this method.
        /// </summary>
        private void RefreshActiveTabData()
        {
            if (CurrentDeviceModel == null)
                return;

            switch (ActiveTab)
            {
                case DebugToolsTab.LogFile:
                    RefreshLogTabData();
                    break;
                case DebugToolsTab.UserSoftware:
                    LoadUserSoftwareData();
                    break;
                case DebugToolsTab.Ssh:
                    PrepareSshTabData();
                    break;
                case DebugToolsTab.RealTimeLog:
                    RefreshRealTimeLogTabData();
                    break;
            }
        }

        private void RefreshLogTabData()
        {
            try
            {
                // When the device is not Online, the method returns before any capability flag is
                // recomputed, so those flags keep their previous values.
                if (!IsDeviceOnlineAndLoggedIn())
                {
                    ValidDevice = false;
                    RefreshLogAvailabilityBindings();
                    return;
                }

                ValidDevice = true;
                RefreshLogAvailabilityBindings();
                LogService.Instance.SetDeviceModel(CurrentDeviceModel);
                // The capability flags below are recomputed from the current device on every
                // refresh.
                IsSupportDownLoadProgramProtocol = CurrentDeviceModel.GetIsSupportDownLoadProgramProtocol();
                
                // 检查CurrentDeviceModel.SFConfig是否为空
                if (CurrentDeviceModel.SFConfig != null)
                {
                    bool selfCheckSupport = CurrentDeviceModel.SFConfig.ConfigInfo.SelfCheck;
                    IsSupportDownLoadSelfCheckReport = selfCheckSupport;
                    NLogHelper.LogInfo(
                        $"自检报告：能力集判断，设备SN: {CurrentDeviceModel.Sn}，设备名称: {CurrentDeviceModel.AliasName}，" +
                        $"SFConfig不为空，SelfCheck能力: {CurrentDeviceModel.SFConfig.ConfigInfo.SelfCheck}，" +
                        $"是否支持自检报告下载: {selfCheckSupport}");
                }
                else
                {
                    IsSupportDownLoadSelfCheckReport = false;
                    NLogHelper.LogInfo(
                        $"自检报告：能力集判断，设备SN: {CurrentDeviceModel?.Sn}，设备名称: {CurrentDeviceModel?.AliasName}，" +
                        $"SFConfig为空，不支持自检报告下载");
                }

                bool isPlayLogSupport = CurrentDeviceModel.GetIsSupportPlayLog();
                IsSupportPlayLog = isPlayLogSupport;
                NLogHelper.LogInfo(
                    $"播放日志：能力集判断，设备SN: {CurrentDeviceModel.Sn}，是否支持播放日志下载: {isPlayLogSupport}");
                
                // Cleared before the asynchronous check starts, so a value left from the previous
                // device is not shown while the check runs.
                IsSupportFourGLog = false;
                
                // 保存基础检查结果，用于判断是否需要进行异步的 Network.type 检查
                bool basicCapabilitySupport = CurrentDeviceModel.GetIsSupportFourGLog();
                
                // The asynchronous Network.type check runs only when the basic Log4GModule
                // capability is present and the login is high-level; otherwise IsSupportFourGLog
                // stays false.
                if (basicCapabilitySupport && IsHighLevelLogin)
                {
                    // 保存请求时的设备SN，用于异步回调中验证
                    string requestedSn = CurrentDeviceModel.Sn;

                    // 异步检查 Network.type，不阻塞UI线程
                    CurrentDeviceModel.CheckIsSupportFourGLogAsync((isModuleTypeSupported) =>
                    {
                        // Guards against stale results: the serial captured at request time is
                        // compared with the current one. For example, if the check starts for
                        // device A and the user selects device B before it returns, the serials
                        // differ and the result is logged and dropped.
                        if (CurrentDeviceModel?.Sn != requestedSn)
                        {
                            NLogHelper.LogInfo(
                                $"4G日志：异步检查结果已过期，丢弃。请求SN: {requestedSn}，当前SN: {CurrentDeviceModel?.Sn ?? "未知"}，" +
                                $"moduleType检查: {isModuleTypeSupported}");
                            return;
                        }

                        IsSupportFourGLog = isModuleTypeSupported;
                        NLogHelper.LogInfo(
                            $"4G日志：异步检查结果，设备SN: {requestedSn}，Log4GModule能力: {basicCapabilitySupport}，高级登录: {IsHighLevelLogin}，" +
                            $"moduleType检查: {isModuleTypeSupported}，IsSupportFourGLog: {IsSupportFourGLog}");
                    });
                }
                else
                {
                    NLogHelper.LogInfo(
                        $"4G日志：基础检查不通过，设备SN: {CurrentDeviceModel?.Sn ?? "未知"}，Log4GModule能力: {basicCapabilitySupport}，高级登录: {IsHighLevelLogin}，IsSupportFourGLog: {IsSupportFourGLog}");
                }

                // The software and system log download flags and percentages are reset, so
                // progress from another device is not shown.
                IsDownLoadingSoftLog = false;
                DownLoadingSoftPercent = 0;
                IsDownLoadingSysLog = false;
                DownLoadingSysPercent = 0;

                // 重置4G日志状态和倒计时
                StopFourGLogCountdownTimer();
                // The 4G log recording state goes back to its defaults: not recording, download
                // hidden, duration 1 at index 0, empty countdown, and no task id, which drops the
                // link to any running 4G log task.
                IsRecordingFourGLog = false;
                CanDownloadFourGLog = false;
                IsFourGLogDownloadVisible = false;
                IsDownLoadFourGLog = true;
                FourGLogCountdown = "";
                FourGLogDuration = 1;
                FourGLogDurationIndex = 0;
                _currentFourGLogTaskId = null;

                UpdateTaskRunningVisibility();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("刷新日志数据异常：" + ex.ToString());
            }
        }

        /// <summary>
        /// Prepares the SSH tab. For devices other than 鸿蒙前屏, it asks the device to enable SSH and
        /// logcat before the terminal is used.
        /// </summary>
        private void PrepareSshTabData()
        {
            try
            {
                if (!IsDeviceOnlineAndLoggedIn())
                {
                    ValidDevice = false;
                    RefreshLogAvailabilityBindings();
                    return;
                }

                ValidDevice = true;
                RefreshLogAvailabilityBindings();
                // 请求设备开启SSH服务
                if (CurrentDeviceModel.DeviceType == DeviceType.鸿蒙前屏)
                    return;
                // 鸿蒙前屏 devices return just above, before any request; only other device types get
                // the enable requests below.
                LogService.Instance.SetDeviceModel(CurrentDeviceModel);
                // The request holds a single non-persisted SSH entry with State 1.
                ServiceStatusObj serviceStatus = new ServiceStatusObj();
                List<ServiceStatusObj.ServiceStatus> serviceStatussList = new List<ServiceStatusObj.ServiceStatus>();
                ServiceStatusObj.ServiceStatus serviceStatus1 = new ServiceStatusObj.ServiceStatus()
                {
                    Persisted = false,
                    Type = "SSH",
                    State = 1,
                };
                serviceStatussList.Add(serviceStatus1);

                serviceStatus.ServiceStatuss = serviceStatussList;
                // The three requests are sent one after another without waiting for each other.
                // Each callback only logs its result, and only this first one also reports it to
                // SettingsTrackingHelper.
                LogService.Instance.SetSshAndMonitorWeb(serviceStatus, result =>
                {
                    SettingsTrackingHelper.TrackResult(SettingsOperationType.SetSshAndMonitorWeb, result.IsSuccess);
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogDebug($"SSH-SetSshAndMonitorWeb成功");

                    }
                    else
                    {
                        NLogHelper.LogDebug($"SSH-SetSshAndMonitorWeb失败" + result.Message);

                    }
                });

                LogService.Instance.SetSshAndMonitorWebSyssetting(serviceStatus, result =>
                {
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogDebug($"SSH-SetSshAndMonitorWebSyssetting成功");

                    }
                    else
                    {
                        NLogHelper.LogDebug($"SSH-SetSshAndMonitorWebSyssetting失败" + result.Message);

                    }
                });
                // The logcat setting is sent as a JSON object whose value field is true.
                JObject obj = new JObject { ["value"] = true };

                LogService.Instance.SetLogcatSetting(obj, result =>
                {
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogDebug($"SSH-SetLogcatSetting成功");

                    }
                    else
                    {
                        NLogHelper.LogDebug($"SSH-SetLogcatSetting失败" + result.Message);

                    }
                });

            }
            catch (Exception ex)
            {
                NLogHelper.LogError("刷新SSH设置异常：" + ex.ToString());
            }
         }

        #region 命令

        /// <summary>
        /// 打开ADB连接配置页面命令
        /// </summary>
        public ICommand OpenConfigCommand
        {
            // A new DelegateCommand is built on every get, and its can-execute always returns
            // true.
            get
            {
                return new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnOpenConfig, (arg) => { return true; });
            }
        }

        /// <summary>
        /// 打开ADB连接配置页面命令
        /// </summary>
        public void OnOpenConfig(object obj)
        {
            // The config window is modal and owned by the main window; ShowDialog blocks until the
            // user closes it.
            SysConfig sysConfig = new SysConfig
            {
                Owner = Application.Current.MainWindow,

            };
            sysConfig.ShowDialog();
        }      

        /// <summary>
        /// 开启清除日志命令
        /// </summary>
        public ICommand ClearConfigCommand
        {
            get
            {
                return new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnClearConfig, (arg) => { return true; });
            }
        }
        /// <summary>
        /// 开启清除日志
        /// </summary>
        public void OnClearConfig(object obj)
        {
            // Two-button confirmation: the first action runs the clear on confirm, and the second
            // only logs the cancel.
            ShowDialogWindow(DialogType.two, ResourceDictionaryManager.GetResource("Debugging_ensureclear"), "", () =>
            {
                LogService.Instance.CleanSysLog((result) =>
                {
                    // The clear result is tracked whether it succeeded or failed, before the
                    // three-second result box is shown.
                    SettingsTrackingHelper.TrackResult(SettingsOperationType.ClearLog, result.IsSuccess);
                    if (result.IsSuccess)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debugging_clearLogSuccess"), ResultType.Success, 3);
                        NLogHelper.LogDebug("清除日志成功");
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debugging_clearLogFail"), ResultType.Failed, 3);
                        NLogHelper.LogDebug("清除日志失败");
                    }
                });
            }, () =>
            {
                NLogHelper.LogDebug("用户取消操作");
            });
        }

        /// <summary>
        /// 是否在下载日志
        /// </summary>
        public bool IsDownLoadingSoftLog
        {
            get
            {
                return this._isdownLoadingsoftLog;
            }
            set
            {
                // Set to true when a download starts. It is cleared by the progress and completion
                // callbacks in OnDeviceLogDownLoadCommand and reset by RefreshLogTabData.
                this.SetProperty(ref this._isdownLoadingsoftLog, value, true, "IsDownLoadingSoftLog");
            }
        }
        /// <summary>
        /// 下载日志的进度
        /// </summary>
        public int DownLoadingSoftPercent
        {
            get
            {
                return this._downLoadingSoftPercent;
            }
            set
            {
                // Holds the percentage reported by the download progress callback and returns to 0
                // when the download completes or the log tab is refreshed.
                this.SetProperty(ref this._downLoadingSoftPercent, value, true, "DownLoadingSoftPercent");
            }
        }
        /// <summary>
        /// 本地目录/文件夹
        /// </summary>
        public string SoftLogFullPath
        {
            get
            {
                return this._softlogFullPath;
            }
            set
            {
                this.SetProperty(ref this._softlogFullPath, value, true, "SoftLogFullPath");
            }
        }

        /// <summary>
        /// ADB调试开关是否选中
        /// </summary>
        public bool IsDebugADBChecked
        {
            get
            {
                return this._isDebugADBChecked;
            }
            set
            {
                this.SetProperty(ref this._isDebugADBChecked, value, true, "IsDebugADBChecked");
            }
        }

        /// <summary>
        /// 485调试开关是否选中
        /// </summary>
        public bool IsDebug485Checked
        {
            get
            {
                return this._isDebug485Checked;
            }
            set
            {
                this.SetProperty(ref this._isDebug485Checked, value, true, "IsDebug485Checked");
            }
        }

        /// <summary>
        /// 播放服务开关是否选中
        /// </summary>
        public bool IsDebugPlayServiceChecked
        {
            get
            {
                return this._isDebugPlayServiceChecked;
            }
            set
            {
                this.SetProperty(ref this._isDebugPlayServiceChecked, value, true, "IsDebugPlayServiceChecked");
            }
        }

        /// <summary>
        /// A new command is built on every get, and it can always execute.
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceLogDownLoadCommand
        {
            get => new DelegateCommand<DeviceModel>(OnDeviceLogDownLoadCommand, (args) => true);
        }

        /// <summary>
        /// The download targets CurrentDeviceModel, which is set on LogService first. The file is
        /// saved under LogPath.
        /// </summary>
        private void OnDeviceLogDownLoadCommand(DeviceModel device)
        {
            LogService.Instance.SetDeviceModel(CurrentDeviceModel);
            #region 获取文件夹路径
            string path = LogPath;
            #endregion

            NLogHelper.LogDebug("开始下载软件日志：" + path);
            // The progress flag and percentage are set before the remote path is requested, so the
            // UI shows the download as started right away.
            IsDownLoadingSoftLog = true;
            DownLoadingSoftPercent = 0;

            {
                #region 获取下载路径

                string logPath = string.Empty;
             
                #endregion

                #region 下载日志路径
                        LogService.Instance.GetRunningLogFtpPath((result) => 
                        {
                            // The local file name is the LogPath folder, then nohup_, then a
                            // twelve-digit two-digit-year, month, day, hour, minute and second
                            // stamp, then .tgz.
                            var soft = path + @"\nohup_" + DateTime.Now.ToString("yyMMddHHmmss") + ".tgz";
                            LogService.Instance.DownloadRemoteSoftLogFile(result,soft, (procent) =>
                            {

                                // A progress of 100 clears the downloading flag early; the
                                // completion callback clears it again and resets the percentage to
                                // 0.
                                DownLoadingSoftPercent = procent;
                                if (procent != 100)
                                    return; 
                                IsDownLoadingSoftLog = false;
                            }, (result) =>
                            {
                                IsDownLoadingSoftLog = false;
                                DownLoadingSoftPercent = 0;
                                if (result.IsSuccess)
                                {
                                    try
                                    {
                                        // On success the result is tracked with the file path, and
                                        // the result box callback opens Explorer at the folder
                                        // that holds the saved file.
                                        SettingsTrackingHelper.TrackResult(SettingsOperationType.DownloadSoftware, result.IsSuccess, $"file={soft}");
                                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debugging_logDownLoadSuccess"), ResultType.Success, 3, callBack: () =>
                                        {
                                            // 打开保存所在的目录
                                            Process.Start("explorer.exe", System.IO.Path.GetDirectoryName(soft));
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        // If the success handling throws, the error is logged,
                                        // success is still shown and Explorer opens the LogPath
                                        // folder instead.
                                        NLogHelper.LogError("下载日志失败", ex);
                                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debugging_logDownLoadSuccess"), ResultType.Success, 3);
                                        
                                        Process.Start("explorer.exe", path);
                                    }
                                }
                                else
                                {
                                    // On failure the error message is shown for three seconds and
                                    // the full result is logged as JSON.
                                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debugging_logDownLoadFail"), ResultType.Failed, 3);
                                    NLogHelper.LogDebug("下载日志失败：" + result.ToJson());
                                }
                            });
                        });
                #endregion
            }
        }
        #endregion 命令

        #endregion 日志信息
    }
}
