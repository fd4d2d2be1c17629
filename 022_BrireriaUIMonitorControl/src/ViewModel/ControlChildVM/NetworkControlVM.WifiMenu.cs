/*
 * Handles the Wi-Fi list in the network control view model. Grid selection changes and
 * context-menu commands read the selected access point in WifiConfigInfo. Its state decides which
 * of the Connect and Disconnect buttons is visible and whether a connection starts. Open and
 * Available networks are joined through NetWorkService.Instance with an empty password. Other
 * networks open a modal WifiLogin window, and a warning dialog must be confirmed first when
 * IsSpecificConnection(2) is true. The menu command maps string arguments 0, 1 and 2 to login,
 * disconnect and forget, and uses selectedWifi to restore a lost selection.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.MonitorControl.View.UserControlView;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// Ignores its argument and reads only WifiConfigInfo. Connected shows Disconnect and
        /// stops. Available shows Connect and calls TryConnect at once with the point's own
        /// Security string. Any other state shows Connect, then either connects an open network
        /// directly or goes through WIFILogin, each behind the warning dialog when
        /// IsSpecificConnection(2) holds.
        /// </summary>
        private void OnDataGridSelectionChanged(object obj)
        {
            // With no selection or an empty list there is nothing to act on, and both button
            // visibilities keep their previous values.
            if (WifiConfigInfo == null || WifiList.Count <= 0)
            {
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Connected)
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
                return;
            }
            else if (WifiConfigInfo.State == AccessPointState.Available)
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始", "OnDataGridSelectionChanged");
                    // The result arrives only through the callback, which just logs it. The
                    // buttons are switched before the outcome is known, and nothing in this method
                    // updates them or the list from the result.
                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            // WifiConfigInfo is read again when the callback runs. The logged name
                            // is therefore the selection at that moment, which may differ from the
                            // network being joined or be empty if the selection was cleared.
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功", "OnDataGridSelectionChanged");

                        }
                        else
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败", "OnDataGridSelectionChanged");
                        }
                    }, null);
                }
            }
            else
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;

                if (WifiConfigInfo != null)
                {
                    // Security is matched as a case-sensitive substring. Any value containing NONE
                    // counts as open and is joined with an empty password, without the login
                    // window.
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        // When IsSpecificConnection(2) is true, the connection starts only from
                        // the dialog's OK action and Cancel only logs. The return keeps the direct
                        // connect below from also running.
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.OKCancel, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                    () =>
                                    {
                                        NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始", "OnDataGridSelectionChanged");
                                        NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                                        {
                                            if (result != null && result.IsSuccess)
                                            {
                                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功", "OnDataGridSelectionChanged");

                                            }
                                            else
                                            {
                                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败", "OnDataGridSelectionChanged");
                                            }
                                        }, null);
                                    },
                                    () =>
                                    {
                                        NLogHelper.LogDebug("用户取消登录", "OnDataGridSelectionChanged");
                                    });
                            return;
                        }

                        NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始", "OnDataGridSelectionChanged");
                        NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                        {
                            if (result != null && result.IsSuccess)
                            {
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功", "OnDataGridSelectionChanged");

                            }
                            else
                            {
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败", "OnDataGridSelectionChanged");
                            }
                        }, null);

                        // Returning here keeps an open network from reaching the password path
                        // below.
                        return;
                    }

                    // For a secured network the password is collected in the WifiLogin window. It
                    // opens after the warning dialog when IsSpecificConnection(2) holds, or at
                    // once otherwise.
                    if(IsSpecificConnection(2))
                    {
                        ShowDialogWindow(DialogType.OKCancel, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                    () =>
                                    {
                                        WIFILogin();
                                    },
                                    () =>
                                    {
                                        NLogHelper.LogDebug("用户取消登录", "OnDataGridSelectionChanged");
                                    });
                    }
                    else
                    {
                        WIFILogin();
                    }

                }
            }
        }

        /// <summary>
        /// Each read of this property builds a new DelegateCommand, and its CanExecute always
        /// returns true.
        /// </summary>
        public ICommand DataGridContextMenuCommand => new DelegateCommand<object>(OnDataGridContextMenuCommand, arg => true);

        /// <summary>
        /// Follows the same decision tree as OnDataGridSelectionChanged, run from the grid's
        /// context menu. In the open-network branch, TryConnect gets an empty string as the
        /// security argument instead of WifiConfigInfo.Security. The Available branch still passes
        /// the point's Security.
        /// </summary>
        private void OnDataGridContextMenuCommand(object obj)
        {
            if (WifiConfigInfo == null || WifiList.Count <= 0)
            {
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Connected)
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
                return;
            }
            else if (WifiConfigInfo.State == AccessPointState.Available)
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始", "OnDataGridContextMenuCommand");
                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功", "OnDataGridContextMenuCommand");

                        }
                        else
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败", "OnDataGridContextMenuCommand");
                        }
                    }, null);
                }
            }
            else
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;

                if (WifiConfigInfo != null)
                {
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.OKCancel, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                            ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                    () =>
                                    {
                                        NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】开始", "OnDataGridContextMenuCommand");
                                        // WifiConfigInfo?.Name is read when OK is pressed, not
                                        // when the menu opened, so the network joined is whatever
                                        // is selected at that time.
                                        NetWorkService.Instance.TryConnect(WifiConfigInfo?.Name, "", false, "", result =>
                                        {
                                            if (result != null && result.IsSuccess)
                                            {
                                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功", "OnDataGridContextMenuCommand");

                                            }
                                            else
                                            {
                                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败", "OnDataGridContextMenuCommand");
                                            }
                                        }, null);
                                    },
                                    () =>
                                    {
                                        NLogHelper.LogDebug("用户取消登录", "OnDataGridContextMenuCommand");
                                    });
                            return;
                        }

                        NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始", "OnDataGridContextMenuCommand");
                        NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, "", result =>
                        {
                            if (result != null && result.IsSuccess)
                            {
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功", "OnDataGridContextMenuCommand");

                            }
                            else
                            {
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败", "OnDataGridContextMenuCommand");
                            }
                        }, null);
                        return;
                    }

                    if (IsSpecificConnection(2))
                    {
                        ShowDialogWindow(DialogType.OKCancel, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                    () =>
                                    {
                                        WIFILogin();
                                    },
                                    () =>
                                    {
                                        NLogHelper.LogDebug("用户取消登录", "OnDataGridContextMenuCommand");
                                    });
                    }
                    else
                    {
                        WIFILogin();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the modal password window for the selected network, unless there is none or it is
        /// already Connected. It is called from both grid handlers, directly or from a dialog's OK
        /// action. The state is checked again here because it can change while the warning dialog
        /// is open.
        /// </summary>
        private void WIFILogin()
        {
            if (WifiConfigInfo != null && WifiConfigInfo.State != AccessPointState.Connected)
            {
                // The name is captured now so that StartConnAction and EndConnAction look up the
                // list entry by this name, even if WifiConfigInfo changes while the window is
                // shown.
                var name = WifiConfigInfo.Name;
                NLogHelper.LogDebug("用户确认登录", "WIFILogin");

                // The window is owned by the main window and sized to its current ActualWidth and
                // ActualHeight. It is then centered over its owner before being shown.
                var Dl = new WifiLogin
                {
                    Owner = Application.Current.MainWindow,
                    ResizeMode = ResizeMode.CanResize,
                    Width = Application.Current.MainWindow.ActualWidth,
                    Height = Application.Current.MainWindow.ActualHeight
                };

                // The cast expects the window's DataContext to be a WifiLoginViewModel. Any other
                // type throws InvalidCastException, and null fails at the next call.
                var viewModel = (WifiLoginViewModel)Dl.DataContext;

                viewModel.UpdateScreenInfo(WifiConfigInfo);
                // The connect-state subscription is registered only when DeviceModel is a
                // TreeDeviceItemModel, keyed by its device serial number. Otherwise the window
                // opens without it.
                var model = DeviceModel as TreeDeviceItemModel;
                if (model != null)
                {
                    viewModel.RegisterWifiConnectStateSubscription(model.DeviceModel.Sn);
                }

                viewModel.StartConnAction = () => {
                    // FirstOrDefault uses case-sensitive Equals. If several entries share the
                    // name, only the first shows the connecting indicator; if the entry has left
                    // the list, nothing happens.
                    var wifiConfigInfo = WifiList.FirstOrDefault(r => name.Equals(r.Name));
                    if (wifiConfigInfo != null)
                        wifiConfigInfo.ConnectingVisibility = true;
                };

                viewModel.EndConnAction = () => {
                    var wifiConfigInfo = WifiList.FirstOrDefault(r => name.Equals(r.Name));
                    if (wifiConfigInfo != null)
                        wifiConfigInfo.ConnectingVisibility = false;
                };

                Dl.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // ShowDialog blocks until the window closes, so WIFILogin returns only after the
                // login window is dismissed.
                Dl.ShowDialog();
                return;
            }

            // Reached when nothing is selected or the selection is already Connected.
            NLogHelper.LogDebug("WIFI未选中或已连接", "WIFILogin");
        }


        /// <summary>
        /// Like the other commands, a new DelegateCommand is created on each read, and it is always
        /// executable.
        /// </summary>
        public ICommand MenuItemSelectedCommand => new DelegateCommand<object>(OnMenuItemSelectedCommand, arg => true);

        /// <summary>
        /// Runs a context-menu action on the selected network. arg must be a string holding 0
        /// (login window), 1 (disconnect) or 2 (forget), and any other integer is logged as
        /// unknown. A non-string argument throws at the cast, and a non-numeric string throws at
        /// the parse.
        /// </summary>
        public void OnMenuItemSelectedCommand(object arg)
        {
            // With no current selection, WifiConfigInfo is restored from selectedWifi. Example:
            // selectedWifi is "Lab" and the list holds "Office" and "Lab", so WifiConfigInfo
            // becomes the Lab entry. The loop does not break, so with duplicate names the last
            // match wins. With no match WifiConfigInfo stays null and the method returns below.
            if (WifiConfigInfo == null)
            {
                if (WifiList.Count > 0)
                {
                    if (selectedWifi != null)
                    {
                        foreach (var wifiConfigInfo in WifiList)
                        {
                            if (wifiConfigInfo.Name == selectedWifi)
                            {
                                WifiConfigInfo = wifiConfigInfo;
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            if (WifiConfigInfo != null)
            {
                // The name is stored so a later call can recover the selection after
                // WifiConfigInfo has been cleared.
                selectedWifi = WifiConfigInfo.Name;
            }
            else
            {
                return;
            }

            switch (int.Parse((string)arg))
            {
                case 0:
                    // A connect request is ignored for a network that is already Connected or
                    // Connecting.
                    if (WifiConfigInfo.State == AccessPointState.Connected || WifiConfigInfo.State == AccessPointState.Connecting)
                    {
                        return;
                    }
                    else
                    {
                        // This path always shows the warning dialog, without calling
                        // IsSpecificConnection, and has no open-network check. The login window
                        // opens without StartConnAction and EndConnAction, so no list entry's
                        // ConnectingVisibility is changed from here.
                        ShowDialogWindow(DialogType.OKCancel, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                            ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                () =>
                                {
                                    NLogHelper.LogDebug("用户确认登录", "OnMenuItemSelectedCommand");

                                    var Dl = new WifiLogin
                                    {
                                        Owner = Application.Current.MainWindow,
                                        ResizeMode = ResizeMode.CanResize,
                                        Width = Application.Current.MainWindow.ActualWidth,
                                        Height = Application.Current.MainWindow.ActualHeight
                                    };

                                    var viewModel = (WifiLoginViewModel)Dl.DataContext;

                                    viewModel.UpdateScreenInfo(WifiConfigInfo);
                                    var model = DeviceModel as TreeDeviceItemModel;
                                    if (model != null)
                                    {
                                        viewModel.RegisterWifiConnectStateSubscription(model.DeviceModel.Sn);
                                    }

                                    Dl.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                    Dl.ShowDialog();
                                },
                                () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录", "OnMenuItemSelectedCommand");
                                });
                    }
                    break;

                case 1:
                    NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】开始", "OnMenuItemSelectedCommand");
                    // Disconnect is keyed by the network name. A null result also counts as
                    // failure, and on failure the result code is logged, empty when result is
                    // null.
                    NetWorkService.Instance.Disconnect(WifiConfigInfo.Name, result =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo?.Name}】成功", "OnMenuItemSelectedCommand");
                        }
                        else
                        {
                            NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo?.Name}】失败【{result?.Code}】", "OnMenuItemSelectedCommand");
                        }

                    }, null);
                    break;

                case 2:
                    // Forget is keyed by the selected network's name, as Disconnect is.
                    NetWorkService.Instance.Forget(WifiConfigInfo.Name, result =>
                    {
                        // The forget outcome is only logged, without the network name. Neither the
                        // list nor the selection is changed here.
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug("忘记密码成功", "OnMenuItemSelectedCommand");
                        }
                        else
                        {
                            NLogHelper.LogDebug("忘记密码失败", "OnMenuItemSelectedCommand");
                        }
                    }, null);
                    break;
                // Integers other than 0, 1 and 2 fall through to here and are only logged.
                default:
                    NLogHelper.LogDebug("未知命令", "OnMenuItemSelectedCommand");
                    break;

            }
        }

        /// <summary>
        /// Built like the other commands: every read of the property returns a new DelegateCommand
        /// whose CanExecute always returns true.
        /// </summary>
        public ICommand MenuItemConnectedCommand => new DelegateCommand<object>(OnMenuItemConnectedCommand, arg => true);
    }
}
