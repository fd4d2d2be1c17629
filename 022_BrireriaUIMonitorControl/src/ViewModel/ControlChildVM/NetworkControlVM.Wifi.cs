/*
 * Manages the Wi‑Fi and GPS parts of a device's network settings page, reaching the device through
 * NetWorkService callbacks and WebSocketManager topic messages. GPS is read once, through a
 * callback turned into an awaitable task, and then kept current by a real-time topic handler that
 * overwrites WSGpsModel. For Wi‑Fi, the open state is read first and the access point list is
 * fetched after it, because list building depends on IsWifiOpen. Each list refresh is marshalled
 * to the UI dispatcher, which replaces the bound collections and raises a static event. Turning
 * Wi‑Fi on or off flips IsWifiOpen back whenever the device call fails or the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// Reads GPS once and then subscribes to live updates. A failed read clears IsGPSReading
        /// and returns without subscribing. When IsGPSExsit is false the read is skipped, but
        /// SubscribeGPSData still runs and checks GPS support again itself.
        /// </summary>
        private async Task GetGPSDataSync()
        {
            if (IsGPSExsit)
            {
                var result = await GetGPSInfo();
                if (!result)
                {
                    NLogHelper.LogError("GetGPSInfo Failed！");
                    IsGPSReading = false;
                    return;
                }
            }
            NLogHelper.LogDebug("GetGPSInfo Success");
            IsGPSReading = false;

            SubscribeGPSData();
        }

        /// <summary>
        /// Wraps the callback-based GetGPSInfo in a TaskCompletionSource so the caller can await
        /// it. The returned task stays incomplete until the service invokes the callback.
        /// </summary>
        private Task<bool> GetGPSInfo()
        {
            var tcs = new TaskCompletionSource<bool>();
            NetWorkService.Instance.GetGPSInfo(result =>
            {
                // A successful result with null Data counts as a failure, so WSGpsModel is only
                // overwritten with a non-null model.
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("回读GPS数据成功！");

                    WSGpsModel = result.Data;
                    tcs.SetResult(true);
                }
                else
                {
                    NLogHelper.LogError("回读GPS数据失败");
                    tcs.SetResult(false);
                }
            });
            return tcs.Task;
        }

        private void SubscribeGPSData()
        {
            // Support is evaluated again here, so IsGPSExsit is refreshed even when the caller
            // skipped the initial read.
            IsGPSExsit = IsGPSSupport();
            if (!IsGPSExsit)
            {
                return;
            }

            // A subscription needs a TreeDeviceItemModel with a non-empty serial number, because
            // that serial is the key the handler is registered under.
            if (DeviceModel is not TreeDeviceItemModel deviceModel || string.IsNullOrEmpty(deviceModel.DeviceModel.Sn))
            {
                return;
            }

            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.DeviceModel?.Sn, MessageTopic.GPS_REAL_TIME_INFO, true, (topic, sn, data) =>
            {
                // Messages for a different serial are dropped, which guards against a handler
                // outliving a change of DeviceModel.
                if (DeviceModel?.SN != sn)
                {
                    NLogHelper.LogDebug("收到消息:GPS message，DeviceModel?.SN != sn");
                    return;
                }

                // The topic arrives as a string and is compared with the enum's name, so only
                // GPS_REAL_TIME_INFO payloads are parsed here.
                if (topic == MessageTopic.GPS_REAL_TIME_INFO.ToString())
                {
                    // 将 byte[] 转换为字符串
                    string message = Encoding.UTF8.GetString(data.ToArray());
                    NLogHelper.LogDebug("收到消息:GPS message=" + message);

                    // The payload is UTF‑8 JSON wrapped in a WSMessage envelope. When the envelope
                    // or its data is null, the previous WSGpsModel is kept and only an error is
                    // logged.
                    var wsMeg = iJsonConvert.DeserializeObject<WSMessage<WSGpsInfo>>(message);
                    if (wsMeg != null)
                    {
                        var wsGpsInfo = wsMeg.data;
                        if (wsGpsInfo != null)
                        {
                            WSGpsModel = wsGpsInfo;
                        }
                        else
                        {
                            NLogHelper.LogError("GPS wsGpsInfo == null");
                        }

                    }
                    else
                    {
                        NLogHelper.LogError("GPS message == null");
                    }
                }
            }, WsHandlerTag);
        }

        public bool IsWifiOpen
        {
            get => _isWifiOpen;
            set => SetProperty(ref _isWifiOpen, value);
        }

        public bool IsWifiListConnectEmpty
        {
            get => _iswifilistConnectempty;
            set => SetProperty(ref _iswifilistConnectempty, value);
        }


        public ObservableCollection<WifiConfigInfo> WifiListConnect
        {
            get => _wifiListConnect;
            set => SetProperty(ref _wifiListConnect, value);
        }
        public ObservableCollection<WifiConfigInfo> WifiList
        {
            get => _wifiList;
            set => SetProperty(ref _wifiList, value);
        }

        // 静态事件，广播Wifi信息变更通知
        public static event EventHandler<List<WifiConfigInfo>> WifiListChanged;

        public WifiConfigInfo WifiConfigInfo
        {
            get => _wifiConfigInfo;
            set
            {
                // SetProperty returns false when the value is unchanged, so only real selection
                // changes are logged.
                if (SetProperty(ref _wifiConfigInfo, value))
                {
                    NLogHelper.LogDebug("当前选中wifi信息通知" + _wifiConfigInfo?.ToString());
                }
            }
        }

        public Visibility IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public PostChannel TerminalPostChannel
        {
            get => _terminalPostChannel;
            set => SetProperty(ref _terminalPostChannel, value);
        }

        public Visibility ConnectVisibleValue
        {
            get { return _connectVisibleValue; }
            set
            {
                SetProperty(ref _connectVisibleValue, value);
            }
        }

        public Visibility DisConnectVisibleValue
        {
            get { return _disConnectVisibleValue; }
            set
            {
                SetProperty(ref _disConnectVisibleValue, value);
            }
        }

        public Visibility ForgetPWVisibleValue
        {
            get { return _forgetPWVisibleValue; }
            set
            {
                SetProperty(ref _forgetPWVisibleValue, value);
            }
        }

        public string WIFIFilter
        {
            get { return _wifiFilter; }
            set {
                // Changing the filter fetches the list from the device again instead of filtering
                // the current collections locally. Setting the same text again does not trigger a
                // fetch.
                if (SetProperty(ref _wifiFilter, value))
                {
                    //更新WIFI列表
                    NetWorkService.Instance.GetWifiList(result =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            // UpdateWiFiList applies the new WIFIFilter when it rebuilds WifiList
                            // and WifiListConnect.
                            UpdateWiFiList(result.Data.WifiList);
                            NLogHelper.LogDebug("获取WIFI列表成功:" + result.Data.WifiList.Count);

                        }
                        else
                        {
                            NLogHelper.LogDebug("获取WIFI列表失败");
                        }
                    });
                }
            }
        }

        public bool IsWifiListEmpty
        {
            get => _iswifilistempty;
            set => SetProperty(ref _iswifilistempty, value);
        }

        /// <summary>
        /// Lets code outside the bindings set the filter while still going through the setter that
        /// refreshes the list.
        /// </summary>
        public void SetWIFIFilter(string filter)
        {
            WIFIFilter = filter;
        }

        public bool IsWIFIBtnEnabled
        {
            get => _isWIFIBtnEnabled;
            set => SetProperty(ref _isWIFIBtnEnabled, value);
        }

        public bool IsWIFIBtnRotating
        {
            get => _isWIFIBtnRotating;
            set => SetProperty(ref _isWIFIBtnRotating, value);
        }

        public bool IsWIFILoading
        {
            get => _isWIFILoading;
            set => SetProperty(ref _isWIFILoading, value);
        }

        public bool IsWIFIError
        {
            get => _isWIFIError;
            set => SetProperty(ref _isWIFIError, value);
        }

        public string WIFIErrorMsg
        {
            get => _WIFIErrorMsg;
            set => SetProperty(ref _WIFIErrorMsg, value);
        }

        /// <summary>
        /// Does nothing without a DeviceModel. Otherwise it shows the loading state, asks the
        /// device whether Wi‑Fi is enabled and refreshes the list in both outcomes.
        /// </summary>
        public void OnLoadWIFI()
        {
            if (DeviceModel != null)
            {
                IsWIFIError = false;
                IsWIFILoading = true;

                NetWorkService.Instance.GetWifiEnabled(result =>
                {
                    
                    IsWIFILoading = false;

                    if (result?.IsSuccess is true)
                    {
                        IsWIFIError = false;
                        NLogHelper.LogDebug("获取WIFI状态成功");
                        // An OpenState of 1 means open, and any other value means closed. This
                        // must be set before the list refresh, because UpdateWiFiList only treats
                        // an access point as connected while IsWifiOpen is true.
                        IsWifiOpen = result.Data.OpenState == 1;
                        RefreshWifiListAfterOpenStateKnown();//处理从已连接的wifi到未连接的wifi数据丢失问题
                    }
                    else
                    {
                        IsWIFIError = true;
                        NLogHelper.LogDebug("获取WIFI状态失败");
                        // 获取失败后显式将开关状态置为 false，防止 IsWifiOpen 残留为 true 却未重拉列表
                        IsWifiOpen = false;
                        RefreshWifiListAfterOpenStateKnown();//保持Wifi列表的刷新频率
                        // A result code of -1004 selects the no-response message, and any other
                        // failure, including a null result, selects the response-error message.
                        if (result?.Code == -1004)
                        {
                            WIFIErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                        }
                        else
                        {
                            WIFIErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                        }
                    }
                });
            }
        }

        /// <summary>
        /// 处理某些情况下，数据被旧数据覆盖问题，例如，从已连接的wifi到未连接的wifi数据丢失问题
        /// </summary>
        private void RefreshWifiListAfterOpenStateKnown()
        {
            // Unlike the WIFIFilter refresh, this callback also requires non-null Data before it
            // touches the list.
            NetWorkService.Instance.GetWifiList(wifiResult =>
            {
                if (wifiResult != null && wifiResult.IsSuccess && wifiResult.Data != null)
                {
                    UpdateWiFiList(wifiResult.Data.WifiList);
                    NLogHelper.LogDebug("获取WIFI列表成功-刷新显示:" + wifiResult.Data.WifiList.Count);
                }
                else
                {
                    NLogHelper.LogDebug("获取WIFI列表失败");
                }
            });
        }

        private void UpdateWiFiList(List<WifiDescription> wifiListInfo)
        {
            //判断WIFI是否打开
            //列表信息更新
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var newWifiList = new ObservableCollection<WifiConfigInfo>();
                var newWifiListConnect = new ObservableCollection<WifiConfigInfo>();
                List<WifiConfigInfo> wifiConfigInfos = new List<WifiConfigInfo>();
                // Reset before the loop and set again only when a connected access point is found
                // while Wi‑Fi is open.
                IsWifiConnected = false;
                // Sort wifiListInfo by SSID
                var sortedWifiListInfo = wifiListInfo.OrderBy(X => X.SSID);
                foreach (var wifi in sortedWifiListInfo)
                {
                    //新建一个wifi对象
                    var wifiAPInfo = new WifiConfigInfo(wifi.SSID, wifi.Security, wifi.Level, wifi.Security, wifi.State);
                    wifiConfigInfos.Add(wifiAPInfo);

                    // A connected access point goes into the connected list and is also placed at
                    // the front of the general list, but only while IsWifiOpen is true. Otherwise
                    // it is appended like any other entry.
                    if (wifiAPInfo.State == AccessPointState.CONNECTED && IsWifiOpen)
                    {
                        IsWifiConnected = true;
                        NLogHelper.LogDebug("WIFI:" + wifi.SSID + ";WIFI状态:" + wifi.State);
                        newWifiListConnect.Add(wifiAPInfo);
                        newWifiList.Insert(0, wifiAPInfo);
                    }
                    else if (wifiAPInfo.State == AccessPointState.UNCONFIGURED)
                    {
                        NLogHelper.LogDebug("WIFI:" + wifi.SSID + ";WIFI状态:" + wifi.State);
                        newWifiList.Add(wifiAPInfo);
                    }
                    else
                    {
                        newWifiList.Add(wifiAPInfo);
                    }
                }
                // 使用静态事件，广播Wifi信息变更通知
                WifiListChanged?.Invoke(null, wifiConfigInfos);


                if (newWifiListConnect.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiListConnect = newWifiListConnect;
                    }
                    else
                    {
                        // Filtering is a case-insensitive substring match on Name, done by
                        // lower-casing both sides. For example, the filter "lab" keeps "Lab-5G".
                        WifiListConnect = new ObservableCollection<WifiConfigInfo>(newWifiListConnect.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                else
                {
                    WifiListConnect = newWifiListConnect;
                }
                // True when the connected list is null or has no items, so the view can show its
                // empty state.
                IsWifiListConnectEmpty = !(WifiListConnect?.Count > 0);
                NLogHelper.LogDebug("WIFI已连接是否为空>>>:" + IsWifiListConnectEmpty);



                if (newWifiList.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiList = newWifiList;
                    }
                    else
                    {
                        WifiList = new ObservableCollection<WifiConfigInfo>(newWifiList.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                IsWifiListEmpty = !(WifiList?.Count > 0);

            });
        }

        public ICommand LoadWIFI
        {
            // A new always-executable command is created each time the property is read.
            get { return new DelegateCommand<object>(OnLoadWIFI, arg => true); }
        }

        public void OnLoadWIFI(object obj)
        {
            OnLoadWIFI();
        }
        public ICommand ApplyWIFI
        {
            get { return new DelegateCommand<object>(OnApplyWIFI, arg => true); }
        }

        /// <summary>
        /// IsWifiOpen already holds the state the user requested when this runs, because
        /// SetWifiEnabledAsync sends that value to the device. When the client reaches the device
        /// over Wi‑Fi, the user must confirm first, since the change can cut that link.
        /// </summary>
        public async void OnApplyWIFI(object obj)
        {
            if (DeviceModel != null)
            {
                if (IsSpecificConnection(ConnectionMode.Wifi))
                {
                    ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), async () =>
                    {
                        await SetWifiEnabled();
                    }, () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi开关");

                        // 反转 IsWifiOpen 的值
                        IsWifiOpen = !IsWifiOpen;
                    });
                }
                else
                {
                    await SetWifiEnabled();
                }
            }
        }

        /// <summary>
        /// The loading and rotating flags stay set until the device callback in SetWifiEnabledAsync
        /// clears them, or until an exception reaches the catch below.
        /// </summary>
        private async Task SetWifiEnabled()
        {
            try
            {
                NLogHelper.LogDebug("用户确认更改Wi-Fi开关");

                IsWIFILoading = true;
                IsWIFIBtnRotating = true;

                // SetWifiApStatusAsync is awaited with false before the Wi‑Fi request is sent, so
                // the two calls run one after the other.
                await SetWifiApStatusAsync(false);
                await SetWifiEnabledAsync();

                
            }
            catch (Exception ex)
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                
                // 反转 IsWifiOpen 的值
                IsWifiOpen = !IsWifiOpen;

                NLogHelper.LogError("设置WiFi失败" + ex.Message);
            }
        }

        private async Task<bool> SetWifiEnabledAsync()
        {
            var tsc = new TaskCompletionSource<bool>();

            // Sends the current IsWifiOpen as the requested state. The callback clears the busy
            // flags whatever the outcome.
            NetWorkService.Instance.SetWifiEnabled(IsWifiOpen, result =>
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置WIFI开关成功");

                    // On success, IsAPOpen is cleared when the device configuration reports
                    // WiFiApSwitch as true.
                    if (NetWorkService.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.WiFiApSwitch == true)
                    {
                        IsAPOpen = false;
                    }
                    tsc.TrySetResult(true);
                }
                else
                {
                    NLogHelper.LogDebug("设置WIFI开关失败");
                    // 反转 IsWifiOpen 的值
                    IsWifiOpen = !IsWifiOpen;

                    if (result?.Code == -1004)
                    {
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"), null, 3);
                    }
                    else
                    {
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"), null, 3);
                    }
                    tsc.TrySetResult(false);
                }
            });
            // Resolves to true on success and false on failure. TrySetResult keeps a second
            // callback from throwing.
            return await tsc.Task;
        }

        #region command

        public ICommand IsCheckedClick
        {
            get { return new DelegateCommand<object>(OnDisplayWifiNetwork, arg => true); }
        }

        /// <summary>
        /// Sends a request to disable Wi‑Fi whatever the argument and current state are, and sets
        /// IsWifiOpen to false only after the device confirms.
        /// </summary>
        public void OnDisplayWifiNetwork(object arg)
        {
            if (DeviceModel != null)
            {
                NetWorkService.Instance.SetWifiEnabled(false, result =>
                {
                    if (result != null && result.IsSuccess)
                    {
                        NLogHelper.LogDebug("关闭WIFI成功");
                        IsWifiOpen = false;
                    }
                    else
                    {
                        NLogHelper.LogDebug("关闭WIFI失败");
                        // Uses the same -1004 rule as the other Wi‑Fi calls to choose between the
                        // timeout popup text and the error-code popup text.
                        if (result?.Code == -1004)
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"), null, 3);
                        }
                        else
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"), null, 3);
                        }
                    }
                });
            }
        }

        public ICommand DataGridSelectionChanged
        {
            // A new always-executable command is built on each read, like the other commands in
            // this class.
            get { return new DelegateCommand<object>(OnDataGridSelectionChanged, arg => true); }
        }

        #endregion
    }
}
