/*
 * Drives the home network card, which shows the device's main link type as an icon and a status
 * text. A device switch removes the previous device's handlers, resets the icon and text, and, for
 * an online device, passes the model to NetWorkService and subscribes to two topics.
 * device_net_switch pushes set the icon, the text and Is4GConnected. device_net_mobile_level
 * pushes refine the text only while the link is 4G. Resource keys are stored beside the displayed
 * values so that language and theme changes can re-resolve them.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Component;
using System.Text;
using System.Windows.Media;
using Brireria.Base.Network.WebSocket;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    //网络卡片
    public class NetworkSettingItemViewModel : AbsSettingItemViewModel
    {
        private const string WsHandlerTag = "NetworkSettingItemViewModel";
        private const string DefaultState = "--";
        private const string DefaultNetImageKey = "Control_NetWifi_DrawingImage";

        //信号值强度命名空间key
        private string netImageKey = DefaultNetImageKey;
        /// <summary>
        /// Holds the key behind State; it stays "--" until a push sets a real key.
        /// </summary>
        private string stateKey = DefaultState;

        #region Property
        public string State
        {
            get => _state;
            set
            {
                _state = value;
                RaisePropertyChanged(nameof(State));
            }
        }
        private string _state;

        /// <summary>是否为 4G 主链路，供大卡片 UC 控制布局显示 DataTitle</summary>
        public bool Is4GConnected
        {
            get => _is4GConnected;
            set
            {
                _is4GConnected = value;
                RaisePropertyChanged(nameof(Is4GConnected));
            }
        }
        private bool _is4GConnected;

        /// <summary>当前网络类型图标（主链路 4G/有线/WiFi），由 WebSocket device_net 驱动</summary>
        public DrawingImage? NetImage
        {
            get => _netImage;
            set
            {
                _netImage = value;
                RaisePropertyChanged(nameof(NetImage));
            }
        }
        private DrawingImage? _netImage;

        //设备信息数据加载中
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }
        private bool _isLoading;
        #endregion
        public NetworkSettingItemViewModel()
        {
            // The Wi-Fi icon and the "--" text are the defaults until the first device_net_switch
            // push arrives.
            NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(DefaultNetImageKey);
            State = DefaultState;
            RegisterLanguageChangedHandler(LanguageChanged);
            RegisterThemeChangedHandler(UpdateNetImage);
        }

        private void UpdateNetImage(object? sender, Config.AppThemeType e)
        {
            // Theme changes re-fetch the icon from the stored key, so the current link type
            // survives a theme switch.
            NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(netImageKey);
        }

        private void LanguageChanged(object? sender, Config.LanguageType e)
        {
            // Translates the stored key again rather than the displayed text, so the status
            // survives a language switch.
            State = ResourceDictionaryManager.GetResource(stateKey, DefaultState);
        }

        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.Netwoek;
        }

        /// <summary>
        /// 取消订阅
        /// </summary>
        public override void OnUnLoad()
        {
            // Unregisters using the device that is still current, before base cleanup runs.
            var sn = CurrentDeviceModel?.Sn;
            UnregisterNetworkCardWebSocketTopics(sn);
            base.OnUnLoad();
        }

        protected override void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            // 不要在此注册/取消 topic：本 PropertyChanged 在切换设备时先于 OnTreeItemModelChanged 触发，
            // 且 Bind 的 Delegate 参数实际可能是 TreeDeviceItemModel 而非 DeviceModel。
        }

        public override void OnTreeItemModelChanged(TreeItemModel model)
        {
            // Captured before the base call so the removed handlers belong to the previously shown
            // device.
            var sn = CurrentDeviceModel?.Sn;
            base.OnTreeItemModelChanged(model);
            UnregisterNetworkCardWebSocketTopics(sn);
            // The chained assignment resets both the key and the displayed text to "--", so
            // nothing from the previous device lingers.
            stateKey = State = DefaultState;
            NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(DefaultNetImageKey);
            // Offline devices get only the reset placeholder state and no subscriptions.
            if (model is TreeDeviceItemModel treeDeviceItemModel && treeDeviceItemModel.Status == DeviceStatus.Online)
            {
                NetWorkService.Instance.SetDeviceModel(treeDeviceItemModel.DeviceModel);
                Subcribe();
            }
        }

        private void UnregisterNetworkCardWebSocketTopics(string? sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.device_net_switch, WsHandlerTag);
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.device_net_mobile_level, WsHandlerTag);
        }

        //注意：使用 NetWorkService 更新获取连接状况
        //订阅设备网络信息
        public void Subcribe()
        {
            var currentDevice = CurrentDeviceModel;
            // A missing device or serial number means no subscription is made.
            if (currentDevice == null || string.IsNullOrEmpty(currentDevice.Sn))
                return;
            WebSocketManager.Instance
                .RegisterTopicHandler(CurrentDeviceModel?.Sn, MessageTopic.device_net_switch, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.device_net_switch.ToString())
                {
                    var value = iJsonConvert.DeserializeObject<WSMessage<WSNetworkState>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{value}"); // 添加日志以查看接收到的消息
                    var netInfo= value?.data;
                    if (netInfo != null)
                    {
                        NLogHelper.LogDebug($"收到消息device_net:{iJsonConvert.SerializeObject(netInfo, 1)}"); // 添加日志以查看接收到的消息

                        // Each case sets both the image key and the State key, except 4G. For 4G,
                        // State keeps its prior text until a mobile-level push sets a signal key.
                        // Unknown network types change neither image nor text.
                        switch (netInfo.NetworkType)
                        {
                            case (int)NetType.None://无网络
                                stateKey = "Monitor_WireDisConnected";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                netImageKey = "Control_NetDisConnected_DrawingImage";
                                NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(netImageKey);
                                break;
                            case (int)NetType.Wire://有线
                                netImageKey = "Control_NetWire_DrawingImage";
                                NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(netImageKey);
                                stateKey = "Control_NetWorkWiredConnected";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)NetType.WiFi://wifi
                                // Wi-Fi reuses the default icon key, so it looks the same as the
                                // initial state.
                                netImageKey = DefaultNetImageKey;
                                NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(netImageKey);
                                stateKey = "Control_NetWorkWifiConnected";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)NetType.Mobile4g://4g
                                netImageKey = "Control_Net4G_DrawingImage";
                                NetImage = ResourceDictionaryManager.GetResourceObj<DrawingImage>(netImageKey);
                                break;
                        }
                        // Evaluated for every parsed push, so any non-4G type turns off the
                        // signal-level updates below.
                        Is4GConnected = netInfo.NetworkType == (int)NetType.Mobile4g;
                    }
                }
            }, tag: WsHandlerTag);

            //设备网络电量/信号组件状态推送
            WebSocketManager.Instance
                .RegisterTopicHandler(CurrentDeviceModel?.Sn, MessageTopic.device_net_mobile_level, true, (topic, sn, data) =>
            {
                // Signal pushes are ignored unless the last device_net_switch reported 4G, so a
                // late signal report cannot overwrite wired or Wi-Fi text.
                if (!Is4GConnected)
                {
                    return;
                }
                if (topic == MessageTopic.device_net_mobile_level.ToString())
                {
                    var value = iJsonConvert.DeserializeObject<WSMessage<WS4GSingal>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息device_net_mobile_level:{value}"); // 添加日志以查看接收到的消息
                    var netInfo= value?.data;
                    if (netInfo != null)
                    {
                        NLogHelper.LogDebug($"收到消息:{iJsonConvert.SerializeObject(netInfo, 1)}"); // 添加日志以查看接收到的消息
                        // Levels 1–3 map to Monitor_4GSignl1, 4–5 to Monitor_4GSignl2, and 6 to
                        // Monitor_4GSignl3; for example, level 5 shows the second-tier text. Any
                        // unlisted value leaves State unchanged.
                        switch (netInfo.Value)
                        {
                            case (int)WS4GSingal.SignalType.NoSignal:
                                stateKey = "Monitor_4GSignlError";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)WS4GSingal.SignalType.Signal1:
                                stateKey = "Monitor_4GSignl1";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)WS4GSingal.SignalType.Signal2:
                                stateKey = "Monitor_4GSignl1";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)WS4GSingal.SignalType.Signal3:
                                stateKey = "Monitor_4GSignl1";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)WS4GSingal.SignalType.Signal4:
                                stateKey = "Monitor_4GSignl2";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)WS4GSingal.SignalType.Signal5:
                                stateKey = "Monitor_4GSignl2";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                            case (int)WS4GSingal.SignalType.Sinagl6:
                                stateKey = "Monitor_4GSignl3";
                                State = ResourceDictionaryManager.GetResource(stateKey);
                                break;
                        }
                    }

                }
            }, tag: WsHandlerTag);
        }
    }
}
