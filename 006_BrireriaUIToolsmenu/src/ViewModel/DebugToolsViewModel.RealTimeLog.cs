/*
 * Runs the real-time log view of the debug tools page and decides which log tabs, cards and
 * download buttons are available. Starting the service creates a stopped timer, clears the pending
 * queue and checks the log port. It then registers OnLogReceived with the shared
 * RealTimeLogService singleton, creates a TCP server for the selected device, registers the device
 * and sends the start-log command. Stopping unregisters the device, drops the server reference and
 * sends the stop command. Received entries and server or client events go through the UI
 * dispatcher into a per-device state's log list and appear through RefreshLogDisplay, while the
 * derived visibility and download properties are re-raised together whenever the selected device
 * or the selection flag changes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.RealTimeLog;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Common.View;
using System.Windows.Controls;
using Brireria.Core.CommonConfig.Config;
using String = System.String;
using DebugPage = Brireria.UI.Toolsmenu.ViewModel.DebugToolsTab;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 启动实时日志服务
        /// </summary>
        private void StartRealTimeLogService()
        {
            // Both the selected device and its log state are required, because the device SN keys
            // the server and the registration, and the state holds the server instance.
            if (CurrentDeviceModel == null || _currentDeviceState == null) return;

            // Any exception during setup is logged, shown to the user and leaves
            // IsRealTimeLogRunning false.
            try
            {
                // 创建日志处理定时器（暂不启动）
                _updateTimer = new System.Threading.Timer(ProcessPendingLogs, null, Timeout.Infinite, Timeout.Infinite);

                // 重置已处理日志计数
                _processedLogCount = 0;

                // 清空待处理日志队列
                lock (_updateLock)
                {
                    // The queue is cleared under _updateLock, the same lock ClearAllRealTimeLogs
                    // uses, so entries queued in an earlier session do not carry over.
                    _pendingLogs.Clear();
                }

                // 检查端口是否被占用，如果被占用且不是本应用程序占用，显示提示
                if (NetworkHelper.IsTcpPortInUse(RealTimeLogPort) && !RealTimeLogService.Instance.IsPortUsedByThisSoftware(RealTimeLogPort))
                {
                    // The port check runs before any callback or server is set up, so returning
                    // here leaves the service unchanged. Invoke shows the message box on the UI
                    // thread whatever thread calls this method.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The resource text is a format pattern, and its placeholder receives the
                        // port number.
                        ResultBox.Instance.ShowResult(string.Format(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_PortInUse"), RealTimeLogPort), ResultType.Fail);
                    });

                    // This early return leaves IsRealTimeLogRunning as it was, unlike the
                    // server-creation failure below, which sets it false explicitly.
                    return;
                }

                // 设置日志接收回调
                RealTimeLogService.Instance.SetLogReceivedCallback(OnLogReceived);


                // 为当前设备创建TCP服务器
                TcpServer server = RealTimeLogService.Instance.CreateTcpServerForDevice(
                    CurrentDeviceModel.Sn,
                    RealTimeLogLocalIp,
                    RealTimeLogPort,
                    OnServerStart,
                    OnServerError,
                    OnClientConnected,
                    OnClientDisconnected);

                // A null server means no listener could be created for this device, so the device
                // is not registered and no start command is sent.
                if (server == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_TcpStartFail"), ResultType.Fail);
                    });

                    IsRealTimeLogRunning = false;
                    return;
                }

                // 注册设备到实时日志服务
                RealTimeLogService.Instance.RegisterDevice(CurrentDeviceModel.Sn, CurrentDeviceModel.IpAddress);

                // 存储服务器实例到设备状态
                _currentDeviceState.ServerInstance = server;

                // 发送套接字命令到设备
                SendStartLogSocketCommand();
                // The running flag is set only after the start command call returns, and
                // OnLogReceived drops entries while the flag is false.
                IsRealTimeLogRunning = true;
            }
            catch (Exception ex)
            {
                // The exception message is written to the application log, while the user sees
                // only a generic localized failure text.
                NLogHelper.LogError("启动实时日志服务失败: " + ex.Message, ex);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_ServiceStartFail"), ResultType.Fail);
                });
                IsRealTimeLogRunning = false;
            }
        }

        /// <summary>
        /// 停止实时日志服务
        /// </summary>
        private void StopRealTimeLogService()
        {
            // Same guard as StartRealTimeLogService: without a selected device there is no SN to
            // unregister.
            if (CurrentDeviceModel == null || _currentDeviceState == null) return;

            try
            {
                // 从实时日志服务中取消注册目标设备
                RealTimeLogService.Instance.UnregisterDevice(CurrentDeviceModel.Sn);

                // 清除设备的TCP服务器引用
                _currentDeviceState.ServerInstance = null;

                // The flag is cleared before the stop command is sent, so OnLogReceived starts
                // discarding entries at once.
                IsRealTimeLogRunning = false;

                // 发送停止日志套接字命令到设备
                RealTimeLogService.Instance.SetDeviceModel(CurrentDeviceModel);
                // SetDeviceModel runs first so the singleton sends the stop command to this
                // device. The result arrives later in the callback, which only logs it.
                RealTimeLogService.Instance.SendStopLogSocketCommand((result) =>
                {
                    if (result.IsSuccess)
                    {
                        // The callback reads CurrentDeviceModel when it runs, so the SN it logs is
                        // whichever device is selected at that moment.
                        NLogHelper.LogInfo("StopLogSocket命令发送成功，设备: " + CurrentDeviceModel.Sn);
                    }
                    else
                    {
                        NLogHelper.LogWarn("StopLogSocket命令发送失败: " + result.Message + "，设备: " + CurrentDeviceModel.Sn);
                    }
                });

                // This line is logged right after the send call, without waiting for the command's
                // result.
                NLogHelper.LogInfo("停止实时日志服务，设备: " + CurrentDeviceModel.Sn + "，TCP服务器已停止");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("停止实时日志服务失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 处理接收到的日志（从 RealTimeLogService 回调）
        /// </summary>
        /// <param name="deviceSn">设备SN</param>
        /// <param name="logEntry">日志条目</param>
        private void OnLogReceived(string deviceSn, RealTimeLogEntry logEntry)
        {
            // Entries that arrive while the service is stopped are thrown away, not queued.
            if (!IsRealTimeLogRunning) return;

            // 根据SN获取设备状态，如果找不到则尝试通过IP查找
            DeviceRealTimeLogState deviceState;
            // The sender key can be an SN or an IP address. actualSn starts as the received key
            // and is replaced when a matching state is found; for example, an IP key with no state
            // under it is compared with each state's LocalIp.
            string actualSn = deviceSn;
            
            // 如果传入的是SN但找不到，尝试查找是否是IP
            if (!_deviceStates.ContainsKey(deviceSn))
            {
                // 检查是否是IP地址格式
                if (System.Net.IPAddress.TryParse(deviceSn, out _))
                {
                    // 遍历所有设备状态，查找匹配IP的设备
                    foreach (var kvp in _deviceStates)
                    {
                        // An IP sender is matched against each state's LocalIp, or against the
                        // selected device's IP for that device's own entry.
                        if (kvp.Value.LocalIp == deviceSn || (CurrentDeviceModel?.IpAddress == deviceSn && kvp.Key == CurrentDeviceModel.Sn))
                        {
                            // The first match wins, and the loop stops so that later states with
                            // the same IP are ignored.
                            actualSn = kvp.Key;
                            NLogHelper.LogDebug($"通过IP {deviceSn} 找到设备SN: {actualSn}");
                            break;
                        }
                    }
                }
            }

            // 如果还是找不到，尝试使用当前设备的SN
            if (actualSn == deviceSn && !_deviceStates.ContainsKey(deviceSn) && CurrentDeviceModel != null)
            {
                // An unmatched sender is credited to the selected device, so entries sent under an
                // unexpected key still appear in the current view.
                actualSn = CurrentDeviceModel.Sn;
                NLogHelper.LogDebug($"使用当前设备SN: {actualSn} 处理来自 {deviceSn} 的日志");
            }

            // 根据SN获取设备状态
            if (actualSn != null && _deviceStates.TryGetValue(actualSn, out deviceState))
            {
                // 在UI线程中更新设备状态
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 更新设备状态的日志
                    deviceState.Logs.Add(logEntry);

                    // 如果是当前显示的设备，更新UI
                    if (CurrentDeviceModel != null && CurrentDeviceModel.Sn == actualSn)
                    {
                        // Entries for a device that is not selected are stored in that device's
                        // state without refreshing the view.
                        RefreshLogDisplay();
                    }
                });
            }
            else
            {
                // 如果找不到设备状态但有当前设备，使用当前设备处理
                if (CurrentDeviceModel != null && _currentDeviceState != null)
                {
                    // Reached when even the fallback SN has no entry in _deviceStates, so the
                    // entry goes straight into _currentDeviceState.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _currentDeviceState.Logs.Add(logEntry);
                        RefreshLogDisplay();
                    });
                    
                    NLogHelper.LogDebug($"使用当前设备状态处理来自 {deviceSn} 的日志");
                }
                else
                {
                    // With no selected device or state there is nowhere to store the entry, so it
                    // is discarded after this warning.
                    NLogHelper.LogWarn($"收到未知设备 {deviceSn} 的日志，且无当前设备状态，日志将被丢弃");
                }
            }
        }

        /// <summary>
        /// TCP服务器启动
        /// </summary>
        private void OnServerStart()
        {
            // Called by the TCP server when it starts, and logs the configured listen address and
            // port.
            NLogHelper.LogInfo($"TCP服务器已启动，监听 {RealTimeLogLocalIp}:{RealTimeLogPort}");

            // The system entry is added only when a device and its state exist; otherwise only the
            // log line above is written.
            if (_currentDeviceState != null && CurrentDeviceModel != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RealTimeLogEntry serviceStartedLog = new RealTimeLogEntry
                    {
                        Timestamp = DateTime.Now,
                        Type = LogType.System,
                        Message = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_System_ServerStarted", "服务已开启")
                    };
                    _currentDeviceState.Logs.Add(serviceStartedLog);
                    RefreshLogDisplay();
                });
            }
        }

        /// <summary>
        /// TCP服务器错误
        /// </summary>
        private void OnServerError()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The flag is cleared on the UI thread together with the failure message, and
                // later log callbacks are dropped because of it.
                IsRealTimeLogRunning = false;
                ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_TcpStartFail"), ResultType.Fail);
            });
        }

        /// <summary>
        /// 客户端连接
        /// </summary>
        private void OnClientConnected()
        {
            // Connection events are logged here and also shown in the device's log view as System
            // entries.
            NLogHelper.LogInfo("设备已连接到实时日志服务器");

            if (_currentDeviceState != null && CurrentDeviceModel != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RealTimeLogEntry deviceConnectedLog = new RealTimeLogEntry
                    {
                        Timestamp = DateTime.Now,
                        Type = LogType.System,
                        Message = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_System_DeviceConnected", "设备已连接")
                    };
                    // The connect notice is a System-type entry mixed into the same list as the
                    // device's own log lines.
                    _currentDeviceState.Logs.Add(deviceConnectedLog);
                    RefreshLogDisplay();
                });
            }
        }

        /// <summary>
        /// 客户端断开连接
        /// </summary>
        private void OnClientDisconnected()
        {
            NLogHelper.LogInfo("设备已断开实时日志服务器连接");

            if (_currentDeviceState != null && CurrentDeviceModel != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RealTimeLogEntry deviceDisconnectedLog = new RealTimeLogEntry
                    {
                        Timestamp = DateTime.Now,
                        Type = LogType.System,
                        Message = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("RealTimeLog_System_DeviceDisconnected", "设备已断开")
                    };
                    // Same pattern as the connect event, so the view shows when the device's log
                    // stream ended.
                    _currentDeviceState.Logs.Add(deviceDisconnectedLog);
                    RefreshLogDisplay();
                });
            }
        }

        /// <summary>
        /// 发送StartLogSocket命令到设备
        /// </summary>
        private void SendStartLogSocketCommand()
        {
            // Without a selected device there is no target for the command.
            if (CurrentDeviceModel == null) return;

            // 设置当前设备模型
            RealTimeLogService.Instance.SetDeviceModel(CurrentDeviceModel);

            // 发送套接字命令
            RealTimeLogService.Instance.SendStartLogSocketCommand(
                RealTimeLogLocalIp,
                RealTimeLogPort,
                (result) =>
                {
                    // The callback only logs the outcome, and a failed send does not change
                    // IsRealTimeLogRunning.
                    if (result.IsSuccess)
                    {
                        NLogHelper.LogInfo($"发送StartLogSocket命令到设备 {CurrentDeviceModel.IpAddress}，日志服务器: {RealTimeLogLocalIp}:{RealTimeLogPort}");
                    }
                    else
                    {
                        NLogHelper.LogWarn("StartLogSocket命令发送失败: " + result.Message);
                    }
                });
        }




        /// <summary>
        /// UI刷新日志显示（已废弃，请使用OnLogReceived）
        /// </summary>
        /// <param name="logEntry">日志条目</param>
        [Obsolete("使用OnLogReceived(string deviceSn, RealTimeLogEntry logEntry)")]
        public void AddRealTimeLogEntry(RealTimeLogEntry logEntry)
        {
            if (CurrentDeviceModel != null)
            {
                // Forwards to OnLogReceived with the selected device's SN, so the entry goes
                // through the same running check and state lookup.
                OnLogReceived(CurrentDeviceModel.Sn, logEntry);
            }
        }

        
        
        /// <summary>
        /// 清空所有日志（便捷方法）
        /// </summary>
        public void ClearAllRealTimeLogs()
        {
            if (_currentDeviceState != null)
            {
                // All steps run inside one dispatcher call, so the visible list, the queue and the
                // counter are reset together before the view refreshes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _currentDeviceState.Logs.Clear();

                    // 清空待处理日志队列
                    lock (_updateLock)
                    {
                        // _updateLock guards the queue here just as it does in
                        // StartRealTimeLogService.
                        _pendingLogs.Clear();
                    }

                    // 重置已处理日志计数
                    _processedLogCount = 0;

                    RefreshLogDisplay();
                });
            }
        }





        public Frame Frame { get; set; }

        /// <summary>
        /// Reads the configured log download folder. An empty or missing setting falls back to the
        /// desktop path; otherwise the configured folder is created if it does not exist.
        /// </summary>
        private void GetHardwaireLogDownloadConfig()
        {
            LogPath = CommonConfigSp.GetInstance().GetLogPath();
            if (string.IsNullOrEmpty(LogPath))
            {
                LogPath = GetDefaultDownloadPath();
            }
            else
            {
                // 确保文件夹存在，如果不存在则创建
                CreateDirectoryRecursively(LogPath);
            }
        }

        /// <summary>
        /// 递归创建文件夹
        /// </summary>
        /// <param name="path">文件夹路径</param>
        private static void CreateDirectoryRecursively(string path)
        {
            try
            {
                // Directory.CreateDirectory also creates missing parent folders, so one call
                // covers a nested path.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    NLogHelper.LogInfo("文件夹创建成功: " + path);
                }
                else
                {
                    NLogHelper.LogInfo("文件夹已存在: " + path);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller goes on with a path that may
                // not exist.
                NLogHelper.LogError("创建文件夹时出错: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 获取硬件日志下载默认路径
        /// </summary>
        public static String GetDefaultDownloadPath()
        {
            try
            {
                // 获取桌面路径
                string desktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                
                // 确保桌面路径存在
                if (!Directory.Exists(desktopPath))
                {
                    // Creates the desktop folder when the user profile lacks it, so the returned
                    // path exists.
                    Directory.CreateDirectory(desktopPath);
                }
                
                NLogHelper.LogInfo("默认下载路径：" + desktopPath);
                return desktopPath;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("获取默认下载路径时出错: " + ex.Message);
                // 如果获取桌面路径失败，使用用户文档目录的Desktop子文件夹作为回退
                string fallbackPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Desktop");
                
                // The fallback is a Desktop subfolder under Documents, created if it is absent. An
                // exception in this block is not caught and reaches the caller.
                if (!Directory.Exists(fallbackPath))
                {
                    Directory.CreateDirectory(fallbackPath);
                }
                
                NLogHelper.LogInfo("使用回退下载路径：" + fallbackPath);
                return fallbackPath;
            }
        }

        public bool ValidDevice
        {
            get => _validDevice;
            set
            {
                // A change re-raises the download-enabled properties that read ValidDevice;
                // IsViplexLogDownloadEnabled does not read it and is not raised here.
                if (SetProperty(ref _validDevice, value))
                {
                    RaisePropertyChanged(nameof(IsSystemLogDownloadEnabled));
                    RaisePropertyChanged(nameof(IsRunningLogDownloadEnabled));
                    RaisePropertyChanged(nameof(IsProgramProtocolDownloadEnabled));
                    RaisePropertyChanged(nameof(IsSelfCheckReportDownloadEnabled));
                    RaisePropertyChanged(nameof(IsPlayLogDownloadEnabled));
                }
            }
        }

        public bool IsLogPageDeviceVisible
        {
            get
            {
                // Status decides the result: PlayerUnregistered and Registered show the device
                // page, while ViplexUnregistered and any other status hide it.
                if (!HasSelectedDevice || CurrentDeviceModel == null)
                {
                    return false;
                }

                if (CurrentDeviceModel.Status == DeviceStatus.PlayerUnregistered)
                {
                    return true;
                }

                if (CurrentDeviceModel.Status == DeviceStatus.ViplexUnregistered)
                {
                    return false;
                }

                if (CurrentDeviceModel.Status == DeviceStatus.Registered)
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsLogFileTabContentVisible
        {
            get
            {
                if (!HasSelectedDevice || CurrentDeviceModel == null)
                {
                    return false;
                }

                // Unlike IsLogPageDeviceVisible, this getter also returns true for
                // ViplexUnregistered, so such a device still gets the log file tab's content.
                if (CurrentDeviceModel.Status == DeviceStatus.PlayerUnregistered)
                    return true;
                if (CurrentDeviceModel.Status == DeviceStatus.Registered)
                    return true;
                if (CurrentDeviceModel.Status == DeviceStatus.ViplexUnregistered)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// When IsSupport is false, the not-supported overlay covers every tab except the log file
        /// tab.
        /// </summary>
        public bool ShouldShowNotSupportOverlay => !IsSupport && ActiveTab != (int)DebugPage.LogFile;

        public bool IsRestrictedLogDevice
        {
            get
            {
                if (!HasSelectedDevice || CurrentDeviceModel == null) return false;

                if (CurrentDeviceModel.Status == DeviceStatus.ViplexUnregistered)
                    return false;

                // Restricted means PlayerUnregistered, or Registered without IsSupport. For
                // example, Registered with IsSupport false gives true, which hides the real-time,
                // file manager, user software and SSH tabs.
                bool statusIsLogunsupport = CurrentDeviceModel.Status == DeviceStatus.PlayerUnregistered;

                bool bindedDeviceUnlicensed =
                    CurrentDeviceModel.Status == DeviceStatus.Registered && !IsSupport;

                return statusIsLogunsupport || bindedDeviceUnlicensed;
            }
        }

        public bool IsOtherLogControlsVisible => !IsRestrictedLogDevice;

        /// <summary>
        /// True for ViplexUnregistered or any restricted device; these devices see the log file tab
        /// without the device log cards.
        /// </summary>
        public bool IsViplexOnlyLogFileTab => CurrentDeviceModel?.Status == DeviceStatus.ViplexUnregistered
                                              || IsRestrictedLogDevice;

        public bool IsDeviceLogCardsVisibleOnLogFileTab => !IsViplexOnlyLogFileTab;

        /// <summary>
        /// Each card needs its own support flag and also needs the device cards to be shown on the
        /// log file tab.
        /// </summary>
        public bool IsProgramProtocolCardVisible => IsSupportDownLoadProgramProtocol && IsDeviceLogCardsVisibleOnLogFileTab;
        public bool IsFourGLogCardVisible => IsSupportFourGLog && IsDeviceLogCardsVisibleOnLogFileTab;


        public bool IsSelfCheckReportCardVisible =>
            IsSupportDownLoadSelfCheckReport && IsDeviceLogCardsVisibleOnLogFileTab;

        public bool IsPlayLogCardVisible => IsSupportPlayLog && IsDeviceLogCardsVisibleOnLogFileTab;

        /// <summary>
        /// With no selection the prompt always shows. For ViplexUnregistered it shows on every tab
        /// except the log file tab; for other statuses it shows whenever the device page is hidden.
        /// </summary>
        public bool ShowPleaseSelectScreen
        {
            get
            {
                if (!HasSelectedDevice || CurrentDeviceModel == null)
                {
                    return true;
                }

                if (CurrentDeviceModel.Status == DeviceStatus.ViplexUnregistered)
                {
                    return ActiveTab != (int)DebugPage.LogFile;
                }

                return !IsLogPageDeviceVisible;
            }
        }

        /// <summary>
        /// A device log download needs its per-type flag, a valid device and IsSupport. The Viplex
        /// log below needs only its own flag and visible log file tab content.
        /// </summary>
        public bool IsSystemLogDownloadEnabled => 
            IsDownLoadSysLog && ValidDevice && IsSupport;

        public bool IsRunningLogDownloadEnabled => 
            IsDownLoadRunningLog && ValidDevice && IsSupport;

        public bool IsViplexLogDownloadEnabled => 
            IsDownLoadViplexLog && IsLogFileTabContentVisible;

        /// <summary>
        /// Program protocol download also needs CanDownloadProgramProtocol, and that setter
        /// re-raises this property.
        /// </summary>
        public bool IsProgramProtocolDownloadEnabled => 
            IsDownLoadProgramProtocol && ValidDevice && IsSupport && CanDownloadProgramProtocol;

        public bool CanDownloadProgramProtocol
        {
            get => _canDownloadProgramProtocol;
            set
            {
                if (SetProperty(ref _canDownloadProgramProtocol, value))
                {
                    RaisePropertyChanged(nameof(IsProgramProtocolDownloadEnabled));
                }
            }
        }

        public bool IsSelfCheckReportDownloadEnabled => 
            IsDownLoadSelfCheckReport && ValidDevice && IsSupport;

        /// <summary>
        /// Play log download additionally requires IsSupportPlayLog, the same flag that controls
        /// the play log card.
        /// </summary>
        public bool IsPlayLogDownloadEnabled => 
            IsDownLoadPlayLog && ValidDevice && IsSupport && IsSupportPlayLog;

        /// <summary>
        /// Every derived property that reads HasSelectedDevice, the device status, IsSupport or the
        /// support flags must be listed here, or its binding goes stale. The HasSelectedDevice and
        /// CurrentDeviceModel setters call this.
        /// </summary>
        private void RefreshLogAvailabilityBindings()
        {
            RaisePropertyChanged(nameof(IsLogPageDeviceVisible));
            RaisePropertyChanged(nameof(IsLogFileTabContentVisible));
            RaisePropertyChanged(nameof(IsRestrictedLogDevice));
            RaisePropertyChanged(nameof(ShowPleaseSelectScreen));
            RaisePropertyChanged(nameof(IsOtherLogControlsVisible));
            RaisePropertyChanged(nameof(IsViplexOnlyLogFileTab));
            RaisePropertyChanged(nameof(IsDeviceLogCardsVisibleOnLogFileTab));
            RaisePropertyChanged(nameof(IsRealTimeLogTabVisible));
            RaisePropertyChanged(nameof(IsFileManagerTabVisible));
            RaisePropertyChanged(nameof(IsUserSoftwareTabVisible));
            RaisePropertyChanged(nameof(IsSshTabVisible));
            RaisePropertyChanged(nameof(IsSystemLogDownloadEnabled));
            RaisePropertyChanged(nameof(IsRunningLogDownloadEnabled));
            RaisePropertyChanged(nameof(IsViplexLogDownloadEnabled));
            RaisePropertyChanged(nameof(IsProgramProtocolDownloadEnabled));
            RaisePropertyChanged(nameof(IsSelfCheckReportDownloadEnabled));
            RaisePropertyChanged(nameof(IsPlayLogDownloadEnabled));
            RaisePropertyChanged(nameof(IsProgramProtocolCardVisible));
            RaisePropertyChanged(nameof(IsFourGLogCardVisible));
            RaisePropertyChanged(nameof(IsSelfCheckReportCardVisible));
            RaisePropertyChanged(nameof(IsPlayLogCardVisible));
            RaisePropertyChanged(nameof(IsShowRealTimeLogTab));
        }

        /// <summary>
        /// The four device tabs share one rule: they are hidden for restricted devices.
        /// </summary>
        public bool IsRealTimeLogTabVisible => !IsRestrictedLogDevice;

        public bool IsFileManagerTabVisible => !IsRestrictedLogDevice;

        public bool IsUserSoftwareTabVisible => !IsRestrictedLogDevice;

        public bool IsSshTabVisible => !IsRestrictedLogDevice;

        /// <summary>
        /// Plain flags with change notification; none of the derived properties in this class reads
        /// them.
        /// </summary>
        public bool CanUseDeviceSSH
        {
            get => _canUseDeviceSSH;
            set { SetProperty(ref _canUseDeviceSSH, value); }
        }

        public bool CanUseDeviceFileManager
        {
            get => _canUseDeviceFileManager;
            set { SetProperty(ref _canUseDeviceFileManager, value); }
        }

        public DeviceModel CurrentDeviceModel
        {
            get => _currentDeviceModel;
            // Changing the device refreshes the derived visibility and download properties
            // through RefreshLogAvailabilityBindings.
            set
            {
                // The refresh runs only when SetProperty reports a change.
                if (SetProperty(ref _currentDeviceModel, value))
                    RefreshLogAvailabilityBindings();
            }
        }

        public bool HasSelectedDevice
        {
            get => _hasSelectedDevice;
            set
            {
                // The selection flag and the device are separate inputs to the visibility getters,
                // so a change to either one triggers the same refresh.
                if (SetProperty(ref _hasSelectedDevice, value))
                    RefreshLogAvailabilityBindings();
            }
        }
    }
}
