/*
 * Drives the network part of a device settings view. It disconnects the Wi-Fi networks held in
 * WifiListConnect, opens the dialog for joining another network, and edits the list of network
 * detection addresses. Detection entries are fetched through NetWorkService.GetNetDetectionInfo,
 * rebuilt on the UI thread into NetworkDetectInfoList and copied into NetworkDetectInfoListBack.
 * Row commands for add, edit, delete, enable and check act on NetworkDetectInfoList items, matched
 * by UUID, and the delete and enable commands keep at least one remaining entry enabled.
 * Collection and item change events, plus explicit calls after each command, re-run CheckBtnEnable
 * so the button state follows the list.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.View.UserControlView;
using Brireria.UI.MonitorControl.View.UserControlView.ControlChildView;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM: AbsSettingControlViewModel
    {
        /// <summary>
        /// 点击已连接菜单
        /// </summary>
        /// <param name="arg"></param>
        public void OnMenuItemConnectedCommand(object arg)
        {
            // When WifiListConnect is null or empty, only a debug line is written. Otherwise a
            // Disconnect request is sent for every entry in it.
            if (WifiListConnect != null && WifiListConnect.Count > 0)
            {
                // When IsSpecificConnection(2) is true, the disconnect loop runs only from the
                // confirm callback of a two-button dialog, and cancelling just logs. Otherwise the
                // same loop runs at once without asking.
                if (this.IsSpecificConnection(2))
                {
                    //判断是否要修改WiFi连接
                    ShowDialogWindow(DialogType.TwoButton,
                                  ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                  ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                           () =>
                           {
                               //确定
                               for (int i = 0; i < WifiListConnect.Count; i++)
                               {
                                   // The name is copied into a loop-local variable so the
                                   // asynchronous result callback logs the network it belongs to,
                                   // rather than reading WifiListConnect[i] after i has moved on.
                                   var wifiName = WifiListConnect[i].Name;
                                   NLogHelper.LogDebug($"断开WIFI【{wifiName}】开始", nameof(OnMenuItemConnectedCommand));

                                   //断开连接
                                   NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, (result) =>
                                   {
                                       // A null result counts as a failure. Each network gets its
                                       // own result popup, so disconnecting two networks shows two
                                       // popups.
                                       if (result != null && result.IsSuccess)
                                       {
                                           BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_DisconnectSuccess"));
                                           NLogHelper.LogDebug($"断开WIFI【{wifiName}】成功", nameof(OnMenuItemConnectedCommand));
                                       }
                                       else
                                       {
                                           BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                                           NLogHelper.LogDebug($"断开WIFI【{wifiName}】失败", nameof(OnMenuItemConnectedCommand));
                                       }
                                   });
                               }
                           }, () =>
                           {
                               //取消
                               NLogHelper.LogDebug("用户取消断开WiFi连接", nameof(OnMenuItemConnectedCommand));
                           });
                }
                else
                {
                    // This is the same per-network disconnect as in the confirmed path above: one
                    // Disconnect request and one result popup per entry.
                    for (int i = 0; i < WifiListConnect.Count; i++)
                    {
                        var wifiName = WifiListConnect[i].Name;
                        NLogHelper.LogDebug($"断开WIFI【{wifiName}】开始", nameof(OnMenuItemConnectedCommand));

                        NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, (result) =>
                        {
                            if (result != null && result.IsSuccess)
                            {
                                BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_DisconnectSuccess"));
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】成功", nameof(OnMenuItemConnectedCommand));
                            }
                            else
                            {
                                BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】失败", nameof(OnMenuItemConnectedCommand));
                            }
                        });
                    }
                }
            }
            else
            {
                NLogHelper.LogDebug("断开连接,没有已连接的WIFI", nameof(OnMenuItemConnectedCommand));
            }
        }


        /// <summary>
        /// 添加其他Wifi
        /// </summary>
        public ICommand AddOtherWifi
        {
            // A new DelegateCommand is built on every read of this property, and its canExecute
            // always returns true.
            get { return new DelegateCommand<object>(this.OnAddOtherWifi, (args) => true); }
        }

        /// <summary>
        /// 该参数为了解决二次创建连接窗口，同个类未清掉导致的问题。
        /// </summary>
        public void OnAddOtherWifi(object arg)
        {
            // Without a DeviceModel the dialog is not opened and only an info log is written.
            if (DeviceModel != null)
            {
                // A fresh WiFiConnect window, and with it a fresh view model, is created on every
                // call. It is owned by the main window and sized to that window's current actual
                // width and height.
                WiFiConnect win = new WiFiConnect() { Owner = Application.Current.MainWindow, ResizeMode = ResizeMode.CanResize, Width = Application.Current.MainWindow.ActualWidth, Height = Application.Current.MainWindow.ActualHeight };
                var context = (WiFiConnectVM)win.DataContext;
                // The device and the connection-state subscription are set on the view model
                // before ShowDialog, because ShowDialog blocks until the window is closed.
                context.deviceMpdel = DeviceModel;
                context.RegisterWifiConnectStateSubscription();
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.ShowDialog();
            }
            else
            {
                NLogHelper.LogInfo($"{nameof(OnAddOtherWifi)} DeviceModel == null");
            }
        }

        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoList
        {
            get
            {
                return _networkDetectInfoList;
            }
            set
            {
                //此参数赋值时，注册属性变更订阅，用于更新属性值
                if (SetProperty(ref _networkDetectInfoList, value))
                {
                    // This runs only when SetProperty reports a changed value. By this point the
                    // field already holds the new collection, so the handler removal and the
                    // CollectionChanged subscription both act on the new list. Items already
                    // inside it get no PropertyChanged subscription here; only items added later
                    // do, through NetworkDetectInfoList_CollectionChanged.
                    ClearNetworkDetectInfoListHandlers();
                    _networkDetectInfoList.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
                    CheckBtnEnable();
                }
            }
        }
        /// <summary>
        /// Detaches NetworkDetectInfo_PropertyChanged from every item in the collection currently
        /// stored in _networkDetectInfoList; a null collection is skipped.
        /// </summary>
        private void ClearNetworkDetectInfoListHandlers()
        {
            if (_networkDetectInfoList != null)
            {
                foreach (var i in _networkDetectInfoList)
                {
                    i.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
                }
            }
        }
        /// <summary>
        /// Keeps item subscriptions in step with the collection. Removed or replaced items lose the
        /// PropertyChanged handler, added items gain it, and CheckBtnEnable runs after every
        /// change. A Clear raises a reset event with no OldItems, so cleared items are not detached
        /// here.
        /// </summary>
        private void NetworkDetectInfoList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 对删除或替换的项取消订阅
            if (e.OldItems != null)
            {
                foreach (NetworkDetectInfo item in e.OldItems)
                {
                    item.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
                }
            }

            // 对添加的项订阅属性变更
            if (e.NewItems != null)
            {
                foreach (NetworkDetectInfo item in e.NewItems)
                {
                    item.PropertyChanged += NetworkDetectInfo_PropertyChanged;
                }
            }

            // 集合变化后重新检测
            CheckBtnEnable();
        }
        /// <summary>
        /// Changes to other item properties, such as Index, Type or UUID, do not re-run
        /// CheckBtnEnable.
        /// </summary>
        private void NetworkDetectInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 只关心 Enable、Address、IsURLEdit 属性变化
            if (e.PropertyName == nameof(NetworkDetectInfo.Enable)
                || e.PropertyName == nameof(NetworkDetectInfo.Address)
                || e.PropertyName == nameof(NetworkDetectInfo.IsURLEdit))
            {
                CheckBtnEnable();
            }
        }

        /// <summary>
        /// Holds the per-item DeepClone copies that GetNDValue builds after each successful load.
        /// Unlike NetworkDetectInfoList, its setter subscribes to nothing.
        /// </summary>
        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoListBack
        {
            get
            {
                return _networkDetectInfoListBack;
            }
            set
            {
                //此参数赋值时，注册属性变更订阅，用于更新属性值
                SetProperty(ref _networkDetectInfoListBack, value);
            }
        }


        /// <summary>
        /// 选中项
        /// </summary>
        public NetworkDetectInfo SelectedNDInfo
        {
            get { return _selectedNDInfo; }
            set
            {
                //此参数赋值时，注册属性变更订阅，用于更新属性值
                SetProperty(ref _selectedNDInfo, value);
            }
        }

        /// <summary>
        /// 数据改变参数
        /// </summary>
        public int NewRowIndex
        {
            // Set to the row just added or toggled for editing, or to the last row after a delete,
            // and to -1 after a reload. After deleting the only row it is also -1.
            get { return _newRowIndex; }
            set
            {
                //此参数赋值时，注册属性变更订阅，用于更新属性值
                SetProperty(ref _newRowIndex, value);
            }
        }

        public bool IsNDAddEnable
        {
            get { return _isNDAddEnable; }
            set
            {
                //是否允许添加（当前选中项为空）
                SetProperty(ref _isNDAddEnable, value);
            }
        }

        public bool IsDetectionBtnEnabled
        {
            get
            {
                return _isDetectionBtnEnabled;
            }
            set
            {
                //此参数赋值时，注册属性变更订阅，用于更新属性值
                SetProperty(ref _isDetectionBtnEnabled, value);
            }
        }

        public bool IsDetectionBtnRotating
        {
            get
            {
                return _isDetectionBtnRotating;
            }
            set
            {
                SetProperty(ref _isDetectionBtnRotating, value);
            }
        }

        /// <summary>
        /// Raised by LoadNetworkDetectInfo before the request is sent and lowered as soon as its
        /// callback runs, whether or not the fetch succeeded.
        /// </summary>
        public bool IsDetectionLoading
        {
            get
            {
                return _isDetectionLoading;
            }
            set
            {
                SetProperty(ref _isDetectionLoading, value);
            }
        }

        /// <summary>
        /// Set by LoadNetworkDetectInfo when a fetch fails, with DetectionErrorMsg holding the
        /// text. It is cleared at the start of each fetch and on success.
        /// </summary>
        public bool IsDetectionError
        {
            get
            {
                return _isDetectionError;
            }
            set
            {
                SetProperty(ref _isDetectionError, value);
            }
        }

        public string DetectionErrorMsg
        {
            get
            {
                return _DetectionErrorMsg;
            }
            set
            {
                SetProperty(ref _DetectionErrorMsg, value);
            }
        }

        /// <summary>
        /// 选择改变命令
        /// </summary>
        public ICommand SelectChanged
        {
            get
            {
                // Unlike the other commands here, no canExecute delegate is passed.
                return new DelegateCommand<object>(this.OnSelectChanged);
            }
        }

        /// <summary>
        /// 选择改变
        /// </summary>
        /// <param name="obj"></param>
        private void OnSelectChanged(object obj)
        {
            // Leaves URL edit mode on every row whose UUID differs from the selection; the
            // selected row's IsURLEdit is left as it is. With no selection nothing changes.
            if (SelectedNDInfo != null)
            {
                foreach (var item in NetworkDetectInfoList)
                {
                    if (item.UUID != SelectedNDInfo.UUID)
                    {
                        item.IsURLEdit = false;
                        NLogHelper.LogDebug("非选中行置为非编辑状态");
                    }
                    else
                    {
                        NLogHelper.LogDebug("选中行置为编辑状态???");
                    }
                }
            }
        }

        /// <summary>
        /// 获取信息
        /// </summary>
        public ICommand GetInfo
        {
            get
            {
                return new DelegateCommand<object>(OnGetInfo, (args) => true);
            }
        }

        public void OnGetInfo(object obj)
        {
            // Re-reads the detection list from the device. On success GetNDValue clears and
            // rebuilds the list, so unsaved local rows are replaced.
            LoadNetworkDetectInfo();
        }

        private void OnApplyND(object obj)
        {
            // Applies the current detection list through SetNetDetectionInfo.
            SetNetDetectionInfo();
        }

        /// <summary>
        /// 删除操作
        /// </summary>
        public ICommand OperateDelete
        {
            get
            {
                return new DelegateCommand<object>(OnOperateDelete, (args) => true);
            }
        }

        private void OnOperateDelete(object obj)
        {
            NLogHelper.LogDebug("网络检测参数操作；参数：" + obj?.ToString());
            // Anything that is not a NetworkDetectInfo is ignored after the debug line.
            if (obj != null)
            {
                var val = obj as NetworkDetectInfo;
                if (val != null)
                {

                    // Remove matches through the item's Equals rather than the UUID matching used
                    // by the other commands. The CollectionChanged handler then detaches the
                    // removed item.
                    NetworkDetectInfoList.Remove(val);

                    bool enableExist = false;
                    foreach (var item in NetworkDetectInfoList)
                    {
                        if (item.Enable)
                        {
                            enableExist = true;
                            break;
                        }
                    }

                    //最少启用一项
                    if (!enableExist)
                    {
                        // If the removal left no enabled entry, the first remaining one is
                        // switched on. Example: with A enabled and B disabled, deleting A enables
                        // B. Deleting the last entry leaves an empty list with nothing to enable.
                        if (NetworkDetectInfoList.Count > 0)
                        {
                            NetworkDetectInfoList[0].Enable = true;
                        }
                    }
                    CheckBtnEnable();

                    // Points at the last row. After deleting the only row this is 0 - 1 = -1.
                    NewRowIndex = this.NetworkDetectInfoList.Count - 1;
                }
            }
        }

        /// <summary>
        /// 编辑操作
        /// </summary>
        public ICommand OperateEdit
        {
            get
            {
                return new DelegateCommand<object>(OnOperateEdit, (args) => true);
            }
        }

        private void OnOperateEdit(object obj)
        {
            if (obj != null)
            {
                var val = obj as NetworkDetectInfo;
                if (val != null)
                {
                    // Every row is scanned. Only the type-0 row with the matching UUID is acted
                    // on, while every row of another type writes a not-editable debug line,
                    // whether or not it was the one clicked.
                    foreach (var item in NetworkDetectInfoList)
                    {
                        if (item.Type == 0)
                        {
                            if (item.UUID == val.UUID)
                            {
                                // A row with no error flag and a non-empty address toggles its
                                // edit mode and becomes NewRowIndex. Otherwise edit mode is not
                                // toggled and ValidError is recomputed with IsValidURL, so once
                                // the address has been corrected the next click toggles normally.
                                if (!item.ValidError && !string.IsNullOrEmpty(item.Address))
                                {
                                    //非错误项的编辑
                                    item.IsURLEdit = !item.IsURLEdit;
                                    NewRowIndex = NetworkDetectInfoList.IndexOf(item);
                                }
                                else
                                {
                                    //进行提示并变化字体颜色（在可以编辑的时候修改，此时重复进行判断）
                                    item.ValidError = !item.IsValidURL(item.Address);
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug($"不可编辑:{item.UUID.ToString()}-{item.Address}");
                        }
                    }

                    // Re-runs CheckBtnEnable even when no row matched.
                    CheckBtnEnable();
                }
            }
        }

        /// <summary>
        /// 检测
        /// </summary>
        public ICommand CheckUrl
        {
            get
            {
                return new DelegateCommand<object>(OnCheckUrl, (args) => true);
            }
        }

        private void OnCheckUrl(object obj)
        {
            if (obj != null)
            {
                var val = obj as NetworkDetectInfo;
                if (val != null)
                {
                    // A new modal NetworkCheckView is created for each check.
                    NetworkCheckView checkWindow = new NetworkCheckView();
                    var viewModel = checkWindow.DataContext as NetworkCheckViewModel;
                    if (viewModel != null)
                    {
                        // The check window's CurrentStatusAction is stored in
                        // _currentStatusAction, and the window starts from the current
                        // _currentStatus. If the DataContext is not a NetworkCheckViewModel, the
                        // window is still shown, but without the row's type and address.
                        this._currentStatusAction = viewModel.CurrentStatusAction;
                        viewModel.SetStatus(this._currentStatus);
                        viewModel.SetNetworkCheckInfo(val.Type, val.Address);
                        NLogHelper.LogInfo($"网络检测，当前状态为{this._currentStatus},type={val.Type},address={val.Address}");
                    }

                    checkWindow.ShowDialog();
                }
            }
        }

        /// <summary>
        /// 是否检测
        /// </summary>
        public ICommand EnableND
        {
            get
            {
                return new DelegateCommand<object>(OnEnableND);
            }
        }

        private void OnEnableND(object obj)
        {
            if (obj != null)
            {
                var val = obj as NetworkDetectInfo;
                if (val != null)
                    {
                    // If no entry in the list is enabled, a warning popup is shown and the row
                    // passed in, found again by UUID, is switched back on. Example: with a single
                    // enabled row that has just been turned off, none is enabled, so that row is
                    // re-enabled and the warning appears.
                    bool enableExist = false;
                    foreach (var item in NetworkDetectInfoList)
                    {
                        if (item.Enable)
                        {
                            enableExist = true;
                            break;
                        }
                    }

                    //最少启用一项
                    if (!enableExist)
                    {
                        //设置错误状态
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_DetectionNeedOne"));

                        NLogHelper.LogDebug("启用或关闭网络检测,最少一个地址启用");

                        var item = NetworkDetectInfoList.FirstOrDefault(x => x.UUID == val.UUID);
                        if (item != null)
                        {
                            item.Enable = true;
                        }
                        else
                        {
                            NLogHelper.LogDebug($"未找到选中项:{val.Address}");
                        }
                    }
                    // Re-runs CheckBtnEnable whether or not the row had to be re-enabled.
                    CheckBtnEnable();

                }
            }
        }

        /// <summary>
        /// 添加网络检测项
        /// </summary>
        public ICommand AddNDInfo
        {
            get
            {
                return new DelegateCommand<object>(OnAddNDInfo);
            }
        }

        private void OnAddNDInfo(object obj)
        {
            // Index is one past the current count, or 1 when the list is null; with three rows the
            // new one gets 4. The row starts enabled, of type 0, deletable and in URL edit mode,
            // with an empty address.
            var newItem = new NetworkDetectInfo
            {
                Index = this.NetworkDetectInfoList?.Count + 1 ?? 1,
                Address = string.Empty,
                Enable = true,
                Type = 0,
                IsDelete = true,
                //默认在添加后进入编辑状态
                IsEdit = true,
                IsURLEdit = true,
                UUID = Guid.NewGuid()
            };

            // The collection is created through the property setter so its CollectionChanged
            // handler is attached before the Add below. The new item's PropertyChanged
            // subscription then comes from that handler.
            if (NetworkDetectInfoList == null)
            {
                NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
            }
            NetworkDetectInfoList.Add(newItem);
            CheckBtnEnable();

            // The appended row is always last, so Count - 1 marks it as the new row.
            NewRowIndex = this.NetworkDetectInfoList.Count - 1;
        }

        /// <summary>
        /// 查询
        /// </summary>
        private void LoadNetworkDetectInfo()
        {
            //刷新
            IsDetectionBtnRotating = false;
            IsDetectionError = false;
            // Loading is raised and the error flag cleared before the request, so a retry hides
            // the previous error message while it waits.
            IsDetectionLoading = true;

            // The callback may run after this method has returned, and all flag updates happen
            // inside it.
            NetWorkService.Instance.GetNetDetectionInfo(result =>
            {
                IsDetectionLoading = false;
                if (result != null && result.IsSuccess)
                {
                    IsDetectionError = false;
                    // The detection button is switched off on success before GetNDValue runs,
                    // which calls CheckBtnEnable again at its end.
                    IsDetectionBtnEnabled = false;
                    NLogHelper.LogDebug("获取网络检测成功");
                    if (result.Data != null)
                    {
                        GetNDValue(result.Data);
                    }
                }
                else
                {
                    IsDetectionError = true;
                    NLogHelper.LogDebug("获取网络检测失败");
                    // Only code -1004 selects the no-response text. Any other failure, including a
                    // null result, gets the generic response-error text.
                    if (result?.Code == -1004)
                    {
                        DetectionErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                    }
                    else
                    {
                        DetectionErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                    }
                }
            });
        }

        /// <summary>
        /// 获取值映射到网络检测列表
        /// </summary>
        /// <param name="nd"></param>
        private void GetNDValue(NetworkDetection nd)
        {
            //赋值至UI数据源
            //此过程会进行1次CheckBtnEnable
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs this block on the UI thread and waits for it. The
                // collection is therefore changed on the thread that owns the bound view and is
                // complete before the backup below is taken.
                if (NetworkDetectInfoList == null)
                {
                    NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
                }
                NetworkDetectInfoList?.Clear();
                foreach (var item in nd.networkConfigs)
                {
                    // Index is read before each Add, so entries are numbered 1, 2, 3 in the order
                    // the device returned them. Rows start out neither deletable nor editable.
                    NetworkDetectInfoList.Add(new NetworkDetectInfo()
                    {
                        Address = item.address,
                        Enable = item.enable,
                        Type = item.type,
                        IsDelete = false,
                        IsEdit = false,
                        IsURLEdit = false,
                        UUID = Guid.NewGuid(),
                        Index = this.NetworkDetectInfoList.Count + 1,
                    });
                }
                // In a second pass, type-0 rows become deletable and editable, and each type-2 row
                // has its device address overwritten by the localized CloudPlatform text.
                foreach (var item in NetworkDetectInfoList)
                {
                    if (item.Type == 0)
                    {
                        item.IsDelete = true;
                        item.IsEdit = true;
                    }

                    if (item.Type == 2)
                    {
                        item.Address = ResourceDictionaryManager.GetResource("CloudPlatform"); ;
                    }
                }
                //解决新增不插入到最后一位的问题
                NewRowIndex = -1;
            });

            //赋值UI数据源的反向备份列表
            NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());

            // The backup built just above holds DeepClone copies of the rows, including the
            // CloudPlatform text on type-2 rows, taken after the dispatcher block had finished.
            CheckBtnEnable();
        }
    }
}
