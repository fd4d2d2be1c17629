/*
 * Drives the software-management part of the debug tools view for the selected device: the
 * current-playing program caption, the installed-app list with search, APK installs and launching
 * apps. Device requests go through ToolsService.Instance, which is first pointed at
 * CurrentDeviceModel, or through the upgrade service, and their results come back in callbacks.
 * Callbacks that touch the bound list do so through Application.Current.Dispatcher.Invoke. Busy
 * flags are kept per device serial in two maps, so an operation on one device keeps its flag while
 * another device is shown, and change notices go out only for the device on screen. Loading the
 * list asks for installed apps first and running apps second, then marks each installed app
 * Running when its package name is in the running set.
 */
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Program;
using Brireria.Core.Device.Control.Tools.Model;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Toolsmenu.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        // 切换语言的时候：重新加载一次节目协议文件获得切换语言后的节目名称
        private async void OnRefreshProgramProtocolName(object obj)
        {
            // Only the exact string "manual" counts as a user click; any other argument, including
            // null, is treated as automatic, which suppresses every result pop-up below.
            bool isManualClick = obj is string s && s == "manual";
            NLogHelper.LogInfo($"节目协议：刷新节目名称，是否为手动点击: {isManualClick}");
            
            // If the resource lookup yields null, the built-in caption literal is used, so the
            // caption always has a prefix.
            string currentPlayText = ResourceDictionaryManager.GetResource("Debug_CurrentPlay", null) ?? "当前播放";

            // A null device or one not in Login state is not queried: the download button is
            // disabled, the saved name is cleared and the caption becomes the prefix followed by
            // --.
            if (CurrentDeviceModel == null || CurrentDeviceModel.Status != DeviceStatus.Login)
            {
                NLogHelper.LogWarn("节目协议：设备未登录或不存在，无法刷新节目名称，设备SN: " + CurrentDeviceModel?.Sn);
                CanDownloadProgramProtocol = false;
                if (isManualClick)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ProgramProtocol_RefreshFail", null),
                       ResultType.Fail, 3, null);
                }
                // Clearing the saved name also stops OnLanguageChanged from rebuilding a program
                // caption for a device that has none.
                _savedProgramName = "";
                CurrentPlayingProgramName = currentPlayText + "：--";
                return;
            }

            try
            {
                NLogHelper.LogInfo("节目协议：开始手动刷新节目名称，设备SN: " + CurrentDeviceModel.Sn);
                // Disabled before the await so the download button stays off while the resolver
                // runs; it is turned back on only from the resolver's CanDownload.
                CanDownloadProgramProtocol = false;

                // 解析当前设备的播放节目信息
                var playback = await ProgramProtocolPlaybackResolver.ResolveAsync(CurrentDeviceModel);

                // 设置下载按钮可用状态
                CanDownloadProgramProtocol = playback.CanDownload;
                NLogHelper.LogInfo($"节目协议：设备【{CurrentDeviceModel.Sn}】下载按钮可用: {playback.CanDownload}，仅局部更新: {playback.IsPartialUpdateOnly}");

                // A non-empty display name wins regardless of IsPartialUpdateOnly; it is kept in
                // _savedProgramName so a later language switch can rebuild the caption without
                // asking the device again.
                if (!string.IsNullOrEmpty(playback.ProgramDisplayName))
                {
                    NLogHelper.LogInfo($"节目协议：设备【{CurrentDeviceModel.Sn}】当前播放节目identifier: {playback.Identifier}, 节目名称: {playback.ProgramDisplayName}");
                    _savedProgramName = playback.ProgramDisplayName;
                    CurrentPlayingProgramName = currentPlayText + "：" + playback.ProgramDisplayName;
                    return;
                }

                // 未解出节目名称（含：仅局部更新在播、真无节目等）
                _savedProgramName = "";
                CurrentPlayingProgramName = currentPlayText + "：--";
                // A partial-update-only playback returns here with the -- caption and no pop-up,
                // even on a manual click.
                if (playback.IsPartialUpdateOnly)
                {
                    NLogHelper.LogInfo("节目协议：设备【" + CurrentDeviceModel.Sn + "】仅局部更新在播，当前播放显示 --");
                    return;
                }
                else
                {
                    NLogHelper.LogInfo("节目协议：设备【" + CurrentDeviceModel.Sn + "】当前无节目播放");
                }
                // Manual clicks get a failure tip chosen by CanDownload: for example, no name with
                // CanDownload true shows the refresh-failure text, while CanDownload false shows
                // the no-playing-program text.
                if (isManualClick)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(
                            playback.CanDownload ? "ProgramProtocol_RefreshFail" : "ProgramProtocol_NoPlayingProgram", null),
                        ResultType.Fail, 3, null);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the resolver leaves the same state as the not-logged-in
                // branch: download disabled, saved name cleared, caption ending in --, and a
                // pop-up only for manual clicks.
                NLogHelper.LogError("节目协议：刷新节目名称异常，设备SN: " + CurrentDeviceModel?.Sn, ex);
                CanDownloadProgramProtocol = false;
                if (isManualClick)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ProgramProtocol_RefreshFail", null),
                       ResultType.Fail, 3, null);
                }
                _savedProgramName = "";
                CurrentPlayingProgramName = currentPlayText + "：--";
            }
        }

        // 语言切换时：更新当前播放的节目名称和抓4G日志按钮显示
        private void OnLanguageChanged(object sender, LanguageType e)
        {
            try
            {
                // Only a caption that carries a saved name is rebuilt with the new-language
                // prefix; when no name is saved the caption is left as it is.
                if (!string.IsNullOrEmpty(_savedProgramName))
                {
                    string currentPlayText = ResourceDictionaryManager.GetResource("Debug_CurrentPlay", null) ?? "当前播放";
                    CurrentPlayingProgramName = currentPlayText + "：" + _savedProgramName;
                }
                
                // 更新抓4G日志时长列表的显示文本
                RefreshFourGLogDurationList();
                
                // 更新抓4G日志按钮显示文本（会根据当前抓取状态显示开始/停止）
                RaisePropertyChanged(nameof(FourGLogRecordButtonContent));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("语言切换时更新节目协议显示名称异常", ex);
            }
        }

        // 软件列表
        public ObservableCollection<InstalledAppInfo> ProgramList
        {
            get { return _programList; }
            set
            {
                // Replacing the collection rebuilds the filtered view over the new instance, so
                // the filter stays attached; adds and removes inside the existing collection do
                // not pass through this setter.
                _programList = value;
                InitializeProgramListView();
                RaisePropertyChanged(nameof(ProgramList));
            }
        }

        // 软件列表视图（支持排序和筛选）
        public ICollectionView ProgramListView
        {
            get
            {
                // The view is created lazily on first read, over whatever _programList holds at
                // that moment.
                if (_programListView == null)
                {
                    InitializeProgramListView();
                }
                return _programListView;
            }
        }
        
        // 初始化软件列表视图
        private void InitializeProgramListView()
        {
            // GetDefaultView returns the collection's shared default view, so this filter applies
            // to every binding that uses that default view.
            _programListView = CollectionViewSource.GetDefaultView(_programList);
            _programListView.Filter = FilterProgram;
        }
        
        // 软件搜索文本
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // SetProperty reports true only when the value actually changed, so setting the
                // same text schedules nothing; the refresh is handed to _searchDebouncer.Debounce
                // rather than run directly on each change.
                if (SetProperty(ref _searchText, value))
                {
                    _searchDebouncer.Debounce(() => _programListView?.Refresh()); // 检测搜索框的数据变化，实时进行刷新
                }
            }
        }
        
        // 软件筛选条件
        private bool FilterProgram(object obj)
        {
            // Items that are not InstalledAppInfo are always hidden; a blank or whitespace search
            // shows every app.
            if (obj is not InstalledAppInfo programInfo)
                return false;
            
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;
                
            // Case-insensitive substring match on Label: searching cam keeps an app labelled
            // Camera, and an app with a null Label is hidden whenever search text is present.
            return programInfo.Label?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true;
        }

        // 当前选中软件的模型
        public InstalledAppInfo SelectedProgram
        {
            get { return _selectedProgram; }
            set
            {
                _selectedProgram = value;
                RaisePropertyChanged("SelectedProgram");
            }
        }

        // 绑定ViewModel的ApkFile,就可以及时获取到APK的路径了
        public string ApkFile
        {
            get { return _apkFile; }
            set
            {
                _apkFile = value;
                base.RaisePropertyChanged(nameof(ApkFile));
            }
        }

        /// <summary>
        /// 专门的属性：IsInstalling的值
        /// 设置UI的MoveControl控制卡片的界面信息
        /// </summary>
        public bool IsApkInstaling
        {
            get
            {
                // Reads the flag for the currently selected device only; no selection, an empty
                // serial or no entry in the map all report false.
                if (CurrentDeviceModel == null || string.IsNullOrEmpty(CurrentDeviceModel.Sn))
                    return false;
                return _deviceApkInstallingStatus.TryGetValue(CurrentDeviceModel.Sn, out bool isInstalling) && isInstalling;
            }
        }


        /// <summary>
        /// 设置指定设备的升级状态
        /// </summary>
        /// <param name="deviceSn">设备序列号</param>
        /// <param name="isInstalling">是否正在安装</param>
        private void SetDeviceApkInstallingStatus(string deviceSn, bool isInstalling)
        {
            if (string.IsNullOrEmpty(deviceSn))
                return;
                
            // Only true is stored; clearing removes the key, so the map holds just the devices
            // with an install in progress.
            if (isInstalling)
            {
                _deviceApkInstallingStatus[deviceSn] = true;
            }
            else
            {
                _deviceApkInstallingStatus.Remove(deviceSn);
            }
            
            // 只有当前选中的设备才通知UI更新
            if (CurrentDeviceModel != null && CurrentDeviceModel.Sn == deviceSn)
            {
                // Other devices' flags change silently; IsApkInstaling computes from
                // CurrentDeviceModel, so their state shows up when it is next read with that
                // device selected.
                RaisePropertyChanged(nameof(IsApkInstaling));
            }
        }

        #region 安装权限配置 安装APK输入框
         // 按钮的绑定命令
        public ICommand InstallApkCommand
        {
            get 
            {
                // Each read of the property builds a new DelegateCommand whose can-execute always
                // returns true; OnInstallApk does its own empty-path check.
                return new DelegateCommand<object>((arg) => { OnInstallApk(arg);}, (arg) => { return true; });
            }
        }
        
        public void OnInstallApk(object obj)
        {
            // An empty or whitespace path does nothing and shows no message.
            if (string.IsNullOrWhiteSpace(ApkFile))
            {
                return;
            }

            // 如果不是APK文件，直接安装（TXT和ZIP不需要配置）
            if (!ApkFile.ToLowerInvariant().EndsWith(".apk"))
            {
                // The extension test is case-insensitive: a path ending in .ZIP or .txt is not
                // .apk and is installed at once with auto-run and boot-start both passed as true,
                // skipping the options dialog.
                InstallApkInternal(true, true);
                return;
            }

            // APK文件：显示配置弹窗
            var window = new ApkInstallOptionsBox
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight,
            };
            
            // The options dialog is sized to the main window and shown modally; if its DataContext
            // is not an ApkInstallOptionsBoxViewModel, no dialog appears and nothing is installed.
            if (window.DataContext is ApkInstallOptionsBoxViewModel viewModel)
            {
                viewModel.CallBack = new Action<bool, bool, bool>((isConfirmed, autoRunAfterInstall, autoStartOnBoot) =>
                {
                    // The install starts only when the dialog reports confirmation; cancelling
                    // sets no installing flag.
                    if (isConfirmed)
                    {
                        InstallApkInternal(autoRunAfterInstall, autoStartOnBoot);
                    }
                });
                window.ShowDialog();
            }
        }

        /// <summary>
        /// 实际安装APK的内部方法
        /// </summary>
        private void InstallApkInternal(bool autoRunAfterInstall, bool autoStartOnBoot)
        {
            // The serial is captured before the upgrade call so the completion callback clears the
            // flag of the device the install started on, even if another device has been selected
            // by then.
            string deviceSn = CurrentDeviceModel?.Sn ?? string.Empty;
            if (string.IsNullOrEmpty(deviceSn))
            {
                return;
            }

            // 设置该设备为升级状态
            SetDeviceApkInstallingStatus(deviceSn, true);

            // The installing flag is raised before UpgradeApk and cleared only at the top of this
            // callback, so the overlay stays up until the service reports a result.
            _upgradeService.UpgradeApk(CurrentDeviceModel, ApkFile, autoRunAfterInstall, autoStartOnBoot, (r) =>
            {
                // 使用 deviceSn 而不是只检查 CurrentDeviceModel.Sn，
                // 即使设备切换也能正确清除状态
                SetDeviceApkInstallingStatus(deviceSn, false);

                // 安装完成后再次确认设备没有切换，避免在新设备页面显示旧设备的提示
                if (CurrentDeviceModel == null || CurrentDeviceModel.Sn != deviceSn)
                {
                    // When the selection has moved to another device, tracking, the result pop-up
                    // and the list reload are all skipped; only the original device's flag has
                    // been cleared.
                    NLogHelper.LogDebug($"设备已切换，跳过安装结果提示和设备 {deviceSn} 的列表刷新");
                    return;
                }
                // The tracking label is ApkFile's name without extension, for example
                // C:\apps\demo.apk gives demo; if that is blank, as for a file named just .apk,
                // the full file name is used.
                string packageName = System.IO.Path.GetFileNameWithoutExtension(ApkFile);
                if (string.IsNullOrWhiteSpace(packageName))
                {
                    packageName = System.IO.Path.GetFileName(ApkFile) ?? string.Empty;
                }
                Brireria.Base.TrackingPoint.Helper.SettingsTrackingHelper.Track(Brireria.Base.TrackingPoint.Models.Enums.SettingsOperationType.AdvanceInstallAdvance, packageName);
                // Success reloads the installed list with default arguments, so that reload hides
                // no overlay.
                if (r)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip", null),
                        ResultType.Success, 3, null);
                    // 安装成功后刷新软件列表，方便用户看到新安装的软件
                    LoadInstalledSoftwareList();
                }
                else
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip", null),
                        ResultType.Fail, 3, null);
                }
            });
        }
        #endregion

        #region 刷新设备系统显示的项目列表

        /// <summary>
        /// Updates only the Running or NotRunning marks of apps already in ProgramList, without
        /// fetching the installed list again; hideOverlayAfterComplete lets a caller that raised
        /// the software-operation overlay have it cleared when the update ends.
        /// </summary>
        private void RefreshRunningStatus(bool hideOverlayAfterComplete = false)
        {
            // Read before the login check and reused in the callback, so the overlay cleared is
            // that of the device the refresh started on.
            string deviceSn = CurrentDeviceModel?.Sn;
            if (CurrentDeviceModel == null || CurrentDeviceModel.Status != DeviceStatus.Login)
            {
                // 获取最近运行的软件不需要显示遮罩，遮罩是在加载已安装软件列表时显示的
                // 但如果设备已断开，确保清除遮罩
                if (hideOverlayAfterComplete && CurrentDeviceModel != null)
                {
                    // With a missing or logged-out device no query is made; the overlay is cleared
                    // only when the caller asked for it.
                    SetDeviceSoftwareOperatingStatus(CurrentDeviceModel.Sn, false);
                }
                return;
            }

            // ToolsService.Instance is shared and is pointed at the current device immediately
            // before each request in this file.
            ToolsService.Instance.SetDeviceModel(CurrentDeviceModel);
            
            // 获取最近运行的软件，用于更新当前运行标识
            ToolsService.Instance.GetRunningSoftwareInfo(runningResult =>
            {
                // 获取最近运行软件的包名集合（用于快速查找）
                HashSet<string> runningPackageNames = new HashSet<string>();
                // A failed or empty running query leaves the set empty, so every listed app is
                // then marked NotRunning rather than left unchanged.
                if (runningResult != null && runningResult.IsSuccess && runningResult.Data != null)
                {
                    List<InstalledAppInfo> recentApps = runningResult.Data.AppInfos ?? new List<InstalledAppInfo>();
                    runningPackageNames = new HashSet<string>(recentApps.Select(a => a.PackageName));
                }
                
                // 更新当前列表中所有程序的运行状态
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke runs this block on the UI thread, where the bound list and
                    // its view are updated, and returns only after the block completes.
                    foreach (var app in ProgramList)
                    {
                        var newStatus = runningPackageNames.Contains(app.PackageName) ? SoftwareStatus.Running : SoftwareStatus.NotRunning;
                        // Status is written only when it differs from the new value.
                        if (app.Status != newStatus)
                        {
                            app.Status = newStatus;
                        }
                    }
                    // Refresh re-applies FilterProgram so the view reflects the new marks.
                    _programListView?.Refresh();
                    if (hideOverlayAfterComplete)
                    {
                        SetDeviceSoftwareOperatingStatus(deviceSn, false);
                    }
                });
            });
        }

        /// <summary>
        /// 卸载后重新加载已安装的软件列表（isReload 为 true 时加载完隐藏遮罩）
        /// </summary>
        private void LoadInstalledSoftwareList(bool? isReload)
        {
            // A null isReload counts as false, so only an explicit true hides the overlay when
            // loading finishes.
            LoadInstalledSoftwareList(hideOverlayAfterComplete: isReload == true);
        }

        /// <summary>
        /// 加载已安装的软件列表
        /// </summary>
        private void LoadInstalledSoftwareList(bool hideOverlayAfterComplete = false)
        {
            // Without a logged-in device the list is emptied on the UI thread and no service call
            // is made.
            if (CurrentDeviceModel == null || CurrentDeviceModel.Status != DeviceStatus.Login)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgramList.Clear();
                    // 如果设备已断开，确保清除遮罩
                    if (hideOverlayAfterComplete && CurrentDeviceModel != null)
                    {
                        SetDeviceSoftwareOperatingStatus(CurrentDeviceModel.Sn, false);
                    }
                });
                return;
            }

            // 记录当前设备 SN，用于在异步操作后验证设备是否已切换
            string deviceSn = CurrentDeviceModel.Sn;
            
            // 先清空列表，避免显示旧设备的数据
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Clearing before the request means an earlier device's apps are not shown while
                // this device's answer is pending.
                ProgramList.Clear();
            });

            ToolsService.Instance.SetDeviceModel(CurrentDeviceModel);
            
            // 先获取已安装的软件列表
            ToolsService.Instance.GetInstalledSoftwareInfo(result =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    List<InstalledAppInfo> installedApps = result.Data.AppInfos ?? new List<InstalledAppInfo>();
                    
                    // 再获取最近运行的软件，用于更新当前运行标识
                    ToolsService.Instance.GetRunningSoftwareInfo(runningResult =>
                    {
                        // 获取最近运行软件的包名集合（用于快速查找）
                        HashSet<string> runningPackageNames = new HashSet<string>();
                        if (runningResult != null && runningResult.IsSuccess && runningResult.Data != null)
                        {
                            List<InstalledAppInfo> recentApps = runningResult.Data.AppInfos ?? new List<InstalledAppInfo>();
                            runningPackageNames = new HashSet<string>(recentApps.Select(a => a.PackageName));
                        }
                        
                        // 更新已安装软件列表的运行状态（在主线程更新UI）
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Cleared again inside the same UI-thread block as the adds, so the
                            // list is replaced as a whole; for example three installed apps with
                            // one package in the running set give three items, one Running and two
                            // NotRunning.
                            ProgramList.Clear();
                            foreach (var app in installedApps)
                            {
                                // 更新软件图标状态：如果在运行列表中，则设置为运行中
                                app.Status = runningPackageNames.Contains(app.PackageName) ? 
                                    SoftwareStatus.Running : SoftwareStatus.NotRunning;
                                ProgramList.Add(app);
                            }
                            _programListView?.Refresh();
                            
                            // 刷新完成后隐藏遮罩
                            if (hideOverlayAfterComplete)
                            {
                                SetDeviceSoftwareOperatingStatus(deviceSn, false);
                            }
                        });
                        
                        // Dispatcher.Invoke has returned by here, so the count reflects the items
                        // just added.
                        NLogHelper.LogDebug($"加载已安装软件列表成功，共 {ProgramList.Count} 个软件");
                    });
                }
                else
                {
                    // A null, failed or data-less installed query empties the list and skips the
                    // running query.
                    NLogHelper.LogError($"获取已安装软件列表失败：" + (result?.Message ?? "未知错误"));
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgramList.Clear();
                        
                        // 刷新失败也隐藏遮罩
                        if (hideOverlayAfterComplete)
                        {
                            // The overlay is still cleared for the device the load began on, so a
                            // failed load does not leave it raised.
                            SetDeviceSoftwareOperatingStatus(deviceSn, false);
                        }
                    });
                }
            });
        }
        #endregion

        #region 设备软件操作遮罩状态
        
        /// <summary>
        /// 获取当前设备的软件操作状态
        /// </summary>
        public bool IsSoftwareOperating
        {
            get
            {
                if (CurrentDeviceModel == null || string.IsNullOrEmpty(CurrentDeviceModel.Sn))
                    return false;
                // Same lookup rule as IsApkInstaling: no selection, an empty serial or no entry
                // means false.
                return _deviceSoftwareOperatingStatus.TryGetValue(CurrentDeviceModel.Sn, out bool isOprating) && isOprating;
            }
        }
        
        /// <summary>
        /// 设置指定设备的软件操作状态
        /// </summary>
        private void SetDeviceSoftwareOperatingStatus(string deviceSn, bool isOperating)
        {
            if (string.IsNullOrEmpty(deviceSn))
            {
                return;
            }
            
            // As with the install map, only true is stored and clearing removes the key; the
            // notice goes out only for the device on screen.
            if (isOperating)
            {
                _deviceSoftwareOperatingStatus[deviceSn] = true;
            }
            else
            {
                _deviceSoftwareOperatingStatus.Remove(deviceSn);
            }
            
            // 只有当前选中的设备才通知UI更新
            if (CurrentDeviceModel != null && CurrentDeviceModel.Sn == deviceSn)
            {
                RaisePropertyChanged(nameof(IsSoftwareOperating));
            }
        }
        
        /// <summary>
        /// 更新安装遮罩状态
        /// </summary>
        private void UpdateInstallationOverlay()
        {
            // 安装遮罩由 MoveControl 的 MaskControl 显示
            RaisePropertyChanged(nameof(IsApkInstaling));
        }
        
        /// <summary>
        /// 更新软件操作遮罩状态
        /// </summary>
        private void UpdateSoftwareOperationOverlay()
        {
            // 软件操作遮罩由 MoveControl 的 MaskControl 显示
            RaisePropertyChanged(nameof(IsSoftwareOperating));
        }
        #endregion

        #region 刷新设备系统显示的项目列表
        // 刷新按钮的绑定命令
        public ICommand RefreshDeviceProgram
        {
            get 
            {
                // As with InstallApkCommand, a new command is built on each read and can always
                // execute.
                return new DelegateCommand<object>((arg) => { OnRefreshDeviceProgram(arg);}, (arg) => { return true; });
            }
        }
        
        /// <summary>
        /// The selection is dropped before the reload replaces the list items; the reload runs with
        /// hideOverlayAfterComplete false.
        /// </summary>
        private void OnRefreshDeviceProgram(object obj)
        {
            // 刷新前清空选中的项目
            SelectedProgram = null;
            
            // 调用刷新命令刷新列表
            LoadInstalledSoftwareList();
        }
        #endregion

        #region 启动设备软件操作遮罩
        // 运行命令的绑定命令
        public ICommand RunSoftwareCommand
        {
            get 
            {
                // Can-execute is true only for a non-null argument; OnRunSoftware further requires
                // it to be an InstalledAppInfo.
                return new DelegateCommand<object>((arg) => { OnRunSoftware(arg);}, (arg) => { return arg != null; });
            }
        }

        private void OnRunSoftware(object obj)
        {
            // A non-InstalledAppInfo argument or no selected device returns before the overlay is
            // raised, so nothing needs clearing.
            if (obj is not InstalledAppInfo appInfo || CurrentDeviceModel == null)
            {
                return;
            }

            // Captured so every exit of the callback clears the overlay of the device that
            // launched the app.
            var deviceSn = CurrentDeviceModel.Sn;
            
            // 设置软件操作遮罩
            SetDeviceSoftwareOperatingStatus(deviceSn, true);

            ToolsService.Instance.SetDeviceModel(CurrentDeviceModel);
            var runParam = new RunSoftwareRequest
            {
                PackageName = appInfo.PackageName
            };

            ToolsService.Instance.RunSoftware(runParam, result =>
            {
                try
                {
                    bool isSuccess = result != null && result.IsSuccess;
                    // The tracking label prefers the app's Label and falls back to its package
                    // name when Label is blank; tracking runs for both success and failure.
                    var appName = !string.IsNullOrWhiteSpace(appInfo.Label) ? appInfo.Label : appInfo.PackageName;
                    Brireria.Base.TrackingPoint.Helper.SettingsTrackingHelper.Track(Brireria.Base.TrackingPoint.Models.Enums.SettingsOperationType.AdvanceRunAdvance, appName);
                    
                    if (isSuccess)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip", null),
                       ResultType.Success, 3, null);
                        
                        // 更新软件状态为运行中
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The clicked item is marked Running directly, without asking the
                            // device again, and the overlay is cleared after the mark inside the
                            // same UI-thread call.
                            appInfo.Status = SoftwareStatus.Running;
                            _programListView?.Refresh();
                            SetDeviceSoftwareOperatingStatus(deviceSn, false);
                        });
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip", null),
                        ResultType.Fail, 3, null);
                        // On failure the overlay is cleared directly, outside the dispatcher, and
                        // the app's Status is left unchanged.
                        SetDeviceSoftwareOperatingStatus(deviceSn, false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception anywhere in result handling, including tracking or the pop-up,
                    // still clears the overlay so it is not left raised.
                    NLogHelper.LogError($"运行软件异常: {ex.Message}");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip", null),
                       ResultType.Fail, 3, null);
                    SetDeviceSoftwareOperatingStatus(deviceSn, false);
                }
            });
        }

        // 关闭命令的绑定命令
        public ICommand StopSoftwareCommand
        {
            get 
            {
                // Same can-execute rule as RunSoftwareCommand; the work itself is done by
                // OnStopSoftware.
                return new DelegateCommand<object>((arg) => { OnStopSoftware(arg);}, (arg) => { return arg != null; });
            }
        }
        #endregion
    }
}
