/*
 * Drives the device tree side of the terminal-control page: it starts background device searches,
 * reloads the tree when the work mode switches back, builds a right-click menu for each device
 * status, and opens the rename, resize, password, login, logout and log dialogs. On load,
 * `LoadForWorkModelSwitch` asks the list service to initialise. Its callback first feeds the tree
 * into `SearchDevicesHandle` and then starts the UDP search. If the listener is not on its default
 * port, a modal dialog appears first, and the search starts after it closes. `SubscribeEvent` and
 * `OnUnLoad` are a pair that create and dispose one message subscription. `_win` keeps the last
 * login window so `CloseWindow` can close it.
 */
using Base.MessageCenter;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.FrameRouter.Service;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Menus;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.View;
using Brireria.UI.Device.ViewModel.List;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brireria.Base.Log;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// 终端列表侧ViewModel
    /// </summary>
    public class DeviceListViewModel : AbsDeviceListViewModel
    {
        /// <summary>
        /// Set by `OnDeviceLoginInCommand` to the login window it opens. `CloseWindow` closes that
        /// window and clears the field.
        /// </summary>
        private LoginPage _win;
        /// <summary>
        /// Created at most once by the `??=` in `SubscribeEvent`. `OnUnLoad` disposes it and sets
        /// it back to null, so the next `SubscribeEvent` registers a fresh one.
        /// </summary>
        private IMessageSubscription _showLoginWindowSubscription;
        /// <summary>
        /// 开始搜索设备
        /// </summary>
        public void StartSearch()
        {
            NLogHelper.LogDebug(LogModuleType.Device, "[UI DIALOG] StartSearch schedule: DeviceListViewModel action=SearchDevices");
            // The task is not awaited, so the caller (often the UI thread) returns at once.
            // Exceptions from `SearchDevices` are caught and logged inside the task, so they never
            // reach the caller. `SearchDevicesHandle` is handed to the service as the result
            // callback.
            _ = Task.Run(() =>
            {
                NLogHelper.LogDebug(LogModuleType.Device, "[UI DIALOG] StartSearch begin: DeviceListViewModel action=SearchDevices");
                try
                {
                    _deviceListService.SearchDevices(SearchDevicesHandle);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Schedule, "DeviceList.OnLoaded StartSearch background exception", ex);
                }
                NLogHelper.LogDebug(LogModuleType.Device, "[UI DIALOG] StartSearch end: DeviceListViewModel action=SearchDevices");
            });
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public DeviceListViewModel()
        {
            // Every command's can-execute predicate returns true, so menu items are never
            // disabled. Devices that cannot use an action are filtered inside each handler
            // instead.
            DeviceReSizeCommand = new DelegateCommand<DeviceModel>(OnDeviceReSizeCommand, args => true);
            DeviceRenameCommand = new DelegateCommand<DeviceModel>(OnDeviceRenameCommand, args => true);
            DeviceChangePwdCommand = new DelegateCommand<DeviceModel>(OnDeviceChangePwdCommand, args => true);
            DeviceLoginOutCommand = new DelegateCommand<DeviceModel>(OnDeviceLoginOutCommand, args => true);
            DeviceLogDownLoadCommand = new DelegateCommand<DeviceModel>(OnDeviceLogDownLoadCommand, args => true);
            DeviceLoginInCommand = new DelegateCommand<DeviceModel>(OnDeviceLoginInCommand, args => true);
            // Subscribes to a static event. The handler ignores the new language value and only
            // asks the service to refresh login-state data.
            CommonAppConfig.AppLanguageChanged += AppLanguageChanged;
            // Runs during construction, before any load or search method on this view model is
            // called.
            _deviceListService.PreloadStartupSnapshot();
        }

        private void AppLanguageChanged(object sender, LanguageType e)
        {
            DeviceListService.Instance.UpdateLoginStateFromLanguage();
        }

        /// <summary>
        /// 列表加载期间，其他页面（调试工具）请求登录某台设备时弹出登录窗口
        /// </summary>
        protected override void SubscribeEvent()
        {
            base.SubscribeEvent();
            // The `??=` stops a second subscription from being added if `SubscribeEvent` runs
            // again before `OnUnLoad`. The handler only acts when the payload is a `DeviceModel`;
            // any other `Data` is ignored. It is dispatched at `DataBind` priority.
            _showLoginWindowSubscription ??= MessageCenter.Instance.Subscribe("ShowLoginWindow", (_, e) =>
            {
                if (e.Data is DeviceModel device)
                {
                    OnDeviceLoginInCommand(device);
                }
            }, DispatcherPriority.DataBind);
        }

        public override void OnUnLoad()
        {
            // Disposed before `base.OnUnLoad()` runs, so no login request from another page can
            // open a window while the list is unloading.
            _showLoginWindowSubscription?.Dispose();
            _showLoginWindowSubscription = null;
            base.OnUnLoad();
        }

        /// <summary>切回终端控制时重新加载左侧树数据</summary>
        public override void LoadForWorkModelSwitch()
        {
            NLogHelper.LogInfo(LogModuleType.Schedule, "[PerfTiming][ListOnLoad] count=0 sn=- extra=DeviceListViewModel");
            // The default-selection flag is cleared on every reload.
            IsSetDefaultSelectDevice = false;
            // The searching state is shown only when the tree is empty. A null tree or null
            // children list counts as zero through `?? 0`, so IsSearching becomes true. A tree
            // that still holds, say, 5 children keeps showing its items without the searching
            // indicator.
            if ((TreeViewItems?.Children?.Count ?? 0) == 0)
            {
                IsSearching = true;
            }

            // The order inside the callback matters: the tree is rendered from the service data
            // first, and only then does the UDP search begin, so search results land on an already
            // built tree.
            _deviceListService.Init(callback: (Bll.Model.Device.TreeGroupItemModel tree) =>
            {
                SearchDevicesHandle(tree);
                BeginUdpSearchAfterInit();
            });
        }

        /// <summary>切换工作模式前停止搜索。</summary>
        public override void UnloadForWorkModelSwitch()
        {
            // The search is stopped before the base class unloads, and the selected tree item is
            // cleared as part of `StopSearch`.
            StopSearch();
            base.UnloadForWorkModelSwitch();
        }

        private void BeginUdpSearchAfterInit()
        {
            // When the default listener port is in use, the search is posted straight to the UI
            // dispatcher. Otherwise the port dialog is queued at `ApplicationIdle`, so it opens
            // only after pending UI work such as tree rendering has finished.
            if (_deviceListService.GetUseDefaultUdpSearchListenerPort())
            {
                // 使用默认端口时直接开始搜索
                StartSearchAfterHistoryTreeRender();
                return;
            }

            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                UdpSearchWhenPortNotDefault();
            }, true, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>通过 UI 调度器投递后再 <see cref="StartSearch"/>（后台 UDP 搜索）。</summary>
        private void StartSearchAfterHistoryTreeRender()
        {
            // Posting at Normal priority lets already queued UI work run first. `StartSearch` then
            // moves the actual search onto a pool thread.
            UiDispatcherProvider.Post(() =>
            {
                StartSearch();
            }, UiDispatchPriority.Normal);
        }


        private void UdpSearchWhenPortNotDefault()
        {
            // `ShowDialog` inside this call blocks, so the search on the next line starts only
            // after the user has closed the port dialog.
            NotifyUdpPortInUseAndTryRestore(); //通知端口已被占用，正在尝试释放端口
            StartSearch();// 端口被占用时仍继续搜索
        }

        private void NotifyUdpPortInUseAndTryRestore()
        {
            // If the dialog's DataContext is not a `DialogBoxViewModel`, nothing is shown and the
            // method returns. `UdpSearchWhenPortNotDefault` still starts the search in that case.
            var dialog = new DialogWindow(isDarkAdaptive: true);
            var vm = dialog.DataContext as DialogBoxViewModel;
            if (vm == null)
            {
                return;
            }

            vm.SetDialogType(DialogType.OkNo);
            vm.Content = ResourceDictionaryManager.GetResource("UdpPortTip");
            // The right button is hidden and the load button shown, so the dialog offers the
            // `LoadFunc` action in place of a No choice.
            vm.RightButtonIsVisible = Visibility.Hidden;
            vm.LoadButtonIsVisible = Visibility.Visible;
            // `LoadFunc` waits 3000 ms and then checks port 16600. If the port is still in use it
            // returns false and leaves the listener alone. If the port is free it restarts the
            // listener on 16600 and returns true.
            vm.LoadFunc = new Func<Task<bool>>(async () =>
            {
                await Task.Delay(3000);
                if (NetworkHelper.IsUdpPortInUse(16600))
                {
                    return false;
                }
                _deviceListService.RestartUdpListener(16600);
                return true;
            });
            dialog.ShowDialog();
        }

        /// <summary>
        /// 停止搜索
        /// </summary>
        public void StopSearch()
        {
            // Stops the search through the static service call and clears the tree selection, so
            // no stale item stays selected.
            DeviceListService.StopSearchDevices();
            SelectedTreeItemModel = null;
        }

        /// <summary>
        /// 重置设备宽度
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceReSizeCommand { get; }

        /// <summary>
        /// 重命名
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceRenameCommand { get; }

        /// <summary>
        /// 修改密码
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceChangePwdCommand { get; }

        /// <summary>
        /// 退出登录
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceLoginOutCommand { get; }

        /// <summary>
        /// 日志下载
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceLogDownLoadCommand { get; }

        /// <summary>
        /// 系统日志下载
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceSysLogDownLoadCommand { get; }

        /// <summary>
        /// 远程登录
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceLoginInCommand { get; }

        /// <summary>
        /// 检测分组名称是否已存在
        /// </summary>
        protected override bool OnCheckGroupNameExists(TreeItemModel deviceGroup)
        {
            // Duplicate-name checking is left entirely to the list service.
            return DeviceListService.CheckGroupNameExists(deviceGroup);
        }

        /// <summary>
        /// 获取终端右键菜单
        /// </summary>
        protected override void CreateDeviceContextMenu(TreeDeviceItemModel itemModelDeviceModel)
        {
            // The menu depends on device status. RejectLogin gets log download and login.
            // Discovered gets log download and delete. LoginIn gets resize, rename, password, log
            // download, a separator and logout. Any other status gets an empty styled menu. In
            // every case the result is stored in `DeviceContextItems`.
            if (itemModelDeviceModel.DeviceModel.Status != DeviceStatus.RejectLogin)
            {
                var contextMenu = new ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<Style>("DefaultContextMenu") };
                contextMenu.BorderBrush = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBorderBrush");

                if (itemModelDeviceModel.DeviceModel.Status == DeviceStatus.Discovered)
                {
                    var debugLogDownLoadMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Debugging_showdebuglog"), DeviceLogDownLoadCommand,
                        itemModelDeviceModel.DeviceModel, "RightItemDownLoadDrawingImage");
                    contextMenu.Items.Add(debugLogDownLoadMenuItem);

                    // The delete command receives the whole tree item, while every other menu
                    // command receives the item's `DeviceModel`.
                    var deleteMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemDelete"), DeviceDeleteCommand, itemModelDeviceModel,
                    "RightItemDeleteDrawingImage");
                    contextMenu.Items.Add(deleteMenuItem);
                }
                else if (itemModelDeviceModel.DeviceModel.Status == DeviceStatus.LoginIn)
                {
                    var resizeMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_ResetScreenWidth"), DeviceReSizeCommand, itemModelDeviceModel.DeviceModel,
                    "RightItemResizeDrawingImage");
                    contextMenu.Items.Add(resizeMenuItem);

                    var renameMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_Rename"), DeviceRenameCommand, itemModelDeviceModel.DeviceModel,
                    "RightItemEditDrawingImage");
                    contextMenu.Items.Add(renameMenuItem);

                    var setPwdMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_ChangePwdTitle"), DeviceChangePwdCommand,
                        itemModelDeviceModel.DeviceModel, "RightItemChangePwdDrawingImage");
                    contextMenu.Items.Add(setPwdMenuItem);

                    var debugLogDownLoadMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Debugging_showdebuglog"), DeviceLogDownLoadCommand,
                        itemModelDeviceModel.DeviceModel, "RightItemDownLoadDrawingImage");
                    contextMenu.Items.Add(debugLogDownLoadMenuItem);

                    var separator = new Separator { Margin = new Thickness(-30, 4, 0, 4) };
                    separator.Background = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBorderBrush");
                    contextMenu.Items.Add(separator);
                    var loginOutMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemLoginOut"), DeviceLoginOutCommand, itemModelDeviceModel.DeviceModel,
                    "RightItemLoginOutDrawingImage");
                    contextMenu.Items.Add(loginOutMenuItem);
                }
                DeviceContextItems = contextMenu;
            }
            else
            {
                var contextMenu = new ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<Style>("DefaultContextMenu") };
                contextMenu.BorderBrush = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBorderBrush");

                var debugLogDownLoadMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Debugging_showdebuglog"), DeviceLogDownLoadCommand,
                itemModelDeviceModel.DeviceModel, "RightItemDownLoadDrawingImage");
                contextMenu.Items.Add(debugLogDownLoadMenuItem);

                var loginInMenuItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Text_Device_Login"), DeviceLoginInCommand, itemModelDeviceModel.DeviceModel,
                "LoginDrawingImage");
                // A minimum width is set only on the login item. It is the only wide entry in the
                // two-item RejectLogin menu.
                loginInMenuItem.MinWidth = 100;
                contextMenu.Items.Add(loginInMenuItem);

                DeviceContextItems = contextMenu;
            }
        }


        /// <summary>
        /// 添加搜索设备
        /// </summary>
        protected override void OnAddDeviceAction()
        {
            // If the dialog's DataContext is not a `SearchDeviceByIpViewModel`, the dialog is
            // still shown, but with no close or confirm actions attached.
            var searchDeviceByIp = new SearchDeviceByIp();
            var searchDeviceByIpViewModel = searchDeviceByIp.DataContext as SearchDeviceByIpViewModel;
            if (searchDeviceByIpViewModel != null)
            {
                // Closing the IP search dialog restarts the background search. Confirming passes
                // the entered IPs to `DeviceManager.AddSearchIps`.
                searchDeviceByIpViewModel.CloseAction = StartSearch;
                searchDeviceByIpViewModel.ConfirmAction = DeviceManager.Instance.AddSearchIps;
            }

            NLogHelper.LogDebug(LogModuleType.Device, "[UI DIALOG] ShowDialog start: SearchDeviceByIp entry=DeviceListViewModel.OnAddDeviceAction");
            // `ShowDialog` is modal, so the end log line records when the user closed the dialog.
            searchDeviceByIp.ShowDialog();
            NLogHelper.LogDebug(LogModuleType.Device, "[UI DIALOG] ShowDialog end: SearchDeviceByIp entry=DeviceListViewModel.OnAddDeviceAction");
        }

        /// <summary>
        /// 终端日志下载
        /// </summary>
        private void OnDeviceLogDownLoadCommand(DeviceModel device)
        {
            NLogHelper.LogDebug("调试窗口,右键启动日志下载,设备:" + device?.AliasName);
            // The support check applies only to devices that are neither Discovered nor
            // RejectLogin. For example, a logged-in device whose `IsSupport()` is false gets a
            // warning and no window. A null, Discovered or RejectLogin device goes straight to the
            // debug window.
            if (device != null && device.Status != DeviceStatus.Discovered &&
                device.Status != DeviceStatus.RejectLogin && !device.IsSupport())
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("DebugTool_NotSupport"), Common.Enum.ResultType.Warning);
                return;
            }

            ShowDebugWindow();
        }
        public void ShowDebugWindow()
        {
            NLogHelper.LogDebug("调试窗口,右键启动获取窗口");
            // The device is not passed on. Navigation only asks the router to reset to the log
            // file tab. If the router is null, nothing happens.
            RouterManager.Instance.MainBasePageRouter?.NavigateTo(MainBasePageRouterName.LogFileView, new Dictionary<string, object>() { { "ResetToLogFileTab", true } }, null);
        }

        /// <summary>
        /// 终端重命名
        /// </summary>
        private void OnDeviceRenameCommand(DeviceModel device)
        {
            // An unsupported device gets a warning and no rename dialog. Resize, below, uses the
            // same check.
            if (device != null && !device.IsSupport())
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("DebugTool_NotSupport"), Common.Enum.ResultType.Warning);
                return;
            }

            var renameView = new RenameView(device);
            renameView.ShowDialog();
        }

        /// <summary>
        /// 设置终端宽度
        /// </summary>
        private void OnDeviceReSizeCommand(DeviceModel device)
        {
            if (device != null && !device.IsSupport())
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("DebugTool_NotSupport"), Common.Enum.ResultType.Warning);
                return;
            }

            var reSizeView = new DeviceReSizeView(device);
            reSizeView.ShowDialog();
        }
        /// <summary>
        /// 设备退出登录
        /// </summary>
        /// <param name="device"></param>
        private void OnDeviceLoginOutCommand(DeviceModel device)
        {
            // The logout dialog is opened with `Show`, not `ShowDialog`, so this method returns
            // before the user answers. All logout work happens in `ConfirmCallback`.
            var dialog = new DialogWindow(isDarkAdaptive: true);
            var viewModel = (DialogBoxViewModel)dialog.DataContext;
            viewModel.SetDialogType(DialogType.OkCancel);
            viewModel.Content = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutTipTitle");
            viewModel.ContentTip = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutTipContent");
            viewModel.TipsVisibility = Visibility.Visible;
            viewModel.RightButtomText = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutButton");
            viewModel.ConfirmCallback = () =>
            {
                try
                {
                    // A successful logout is tracked as a success. An exception is caught and
                    // tracked as a failure with its message, so it never leaves the callback.
                    DeviceListService.Instance.LoginOut(device);
                    TrackTerminalControlResult(
                        TerminalControlOperationType.TerminalQuit,
                        ControlPageName.TerminalControl,
                        device, true);
                }
                catch (Exception ex)
                {
                    TrackTerminalControlResult(
                        TerminalControlOperationType.TerminalQuit,
                        ControlPageName.TerminalControl,
                        device, false, "", ex.Message);
                }

                // Published after both the success and the failure path, so the main router gets
                // its message whatever the logout result.
                MessageCenter.Instance.Publish(this, new MessageEventArgs("MainRouterMessage", ""), DispatcherPriority.DataBind);
            };
            dialog.Show();
        }
        /// <summary>
        /// 远程登录
        /// </summary>
        /// <param name="device"></param>
        private void OnDeviceLoginInCommand(DeviceModel device)
        {
            // Login is blocked, with no message, while any open ScreenControls view has monitoring
            // or real-time debugging checked. Without such a view, the login window always opens.
            var onlineScreenVM = GetScreenOnlinePageViewModel();
            if (onlineScreenVM != null)
            {
                if (onlineScreenVM.MonitoringBtnCheck || onlineScreenVM.RealTimeDebuggingCheck)
                {
                    return;
                }
            }
            // The window is owned by the main window and shown non-modally. Only this last
            // instance is kept in `_win`.
            _win = new LoginPage(device.Sn);
            _win.UpdateDeviceName(device.AliasName);
            _win.Owner = Application.Current.MainWindow;
            _win.Show();
        }
        /// <summary>
        /// 获取ScreenOnlinePageViewModel实例
        /// </summary>
        private static ScreenOnlinePageViewModel GetScreenOnlinePageViewModel()
        {
            // Searches every open application window and returns the first ScreenControls whose
            // DataContext is a `ScreenOnlinePageViewModel`. It returns null when no window has
            // one.
            foreach (Window window in Application.Current.Windows)
            {
                // 获取ScreenControls窗口
                var screenControls = FindVisualChild<ScreenControls>(window);
                if (screenControls != null)
                {
                    var model = screenControls.DataContext as ScreenOnlinePageViewModel;
                    if (model != null)
                    {
                        return model;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A recursive depth-first walk of the visual tree that returns the first match in
        /// pre-order. A null parent, or a tree with no match, gives null. For example, a match
        /// inside the first child's subtree is returned before the second child is checked.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        public void CloseWindow()
        {
            // Does nothing when no login window is held. After closing, the field is cleared so a
            // second call does nothing.
            if (_win != null)
            {
                _win.Close();
                _win = null;
            }
        }

        /// <summary>
        /// 修改登录密码
        /// </summary>
        /// <param name="device"></param>
        private void OnDeviceChangePwdCommand(DeviceModel device)
        {
            // A null device does nothing. An unsupported device gets the shared warning.
            if (device != null)
            {
                if (!device.IsSupport())
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("DebugTool_NotSupport"), Common.Enum.ResultType.Warning);
                    return;
                }

                var changePasswordView = new ChangePasswordView(device);
                changePasswordView.ShowDialog();
            }
        }

        /// <summary>
        /// 添加分组
        /// </summary>
        protected override void OnAddGroup()
        {
            // Asks the service for the next free group name under the "Root" parent and adds the
            // new group at the top of the tree.
            var newGroupName = DeviceListService.GetMaxName(GroupType.Device, "Root");
            NLogHelper.LogInfo("添加分组，名称：" + newGroupName);
            AddGroup(TreeViewItems, newGroupName);
        }

        /// <summary>
        /// 添加子分组
        /// </summary>
        protected override void OnAddSubGroup(TreeGroupItemModel group)
        {
            // Same as adding a top-level group, but the name is generated within the selected
            // group's id, and the new group is added under that group.
            var newGroupName = DeviceListService.GetMaxName(GroupType.Device, group.Id);
            AddGroup(group, newGroupName);
        }

    }
}
