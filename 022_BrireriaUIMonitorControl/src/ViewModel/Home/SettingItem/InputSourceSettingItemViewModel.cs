/*
 * Drives the home card that shows a device's current video input source and whether an external
 * source module is disconnected. A device switch drops the old device's topics and, for an online
 * device, builds a fresh InputSourceBase and requests a load. Every load request goes through a
 * debouncer. When a load completes, the card subscribes to two source topics. Those push handlers
 * recompute IsOuterDisconnecte, and source-change pushes also request another debounced reload.
 * Unloading the card removes the same two tagged handlers.
 */
using System.Windows;
using Brireria.Bll.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.Core.Device.WebSocketChannel.Model.ScreenSource;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.Models;
using System.Linq;
using System.Text;
using Brireria.Base.Network.WebSocket;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    //输入源卡片
    public class InputSourceSettingItemViewModel : AbsSettingItemViewModel
    {
        private const string TitleResourceName = "Control_InputSourceCurrent";
        private const string WsHandlerTag = "InputSourceCard";

        public InputSourceBase InputSourceInfo
        {
            get => _inputSourceInfo;
            set => SetProperty(ref _inputSourceInfo, value);
        }
        /// <summary>
        /// This is replaced by a new instance on every switch to an online device, so SourceChanged
        /// and TreeDeviceModel never carry over from the previous device.
        /// </summary>
        private InputSourceBase _inputSourceInfo = new InputSourceBase();

        /// <summary>
        /// Coalesces reload requests, from device switches and screen_source_change pushes, so that
        /// GetInputSourceInfo runs once per three-second burst.
        /// </summary>
        private readonly DispatcherDebouncer _debouncer = new DispatcherDebouncer(TimeSpan.FromSeconds(3));
        private bool _isOuterDisconnecte;

        public InputSourceSettingItemViewModel()
        {
            // This is only a default; OnTreeItemModelChanged re-evaluates it for each online
            // device.
            IsSingleZoneButton = false;
        }

        /// <summary>
        /// 当前视频输入源模组包连接状态【外部】
        /// </summary>
        public bool IsOuterDisconnecte
        {
            get => _isOuterDisconnecte;
            set
            {
                _isOuterDisconnecte = value;
                RaisePropertyChanged(nameof(IsOuterDisconnecte));
            }
        }

        /// <summary>
        /// Intentionally empty, because all device-dependent work for this card happens in
        /// OnTreeItemModelChanged.
        /// </summary>
        protected override void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
        }

        public override void OnTreeItemModelChanged(TreeItemModel model)
        {
            // The serial number is captured before the base call so that the handlers removed
            // belong to the device shown before the switch.
            var sn = CurrentDeviceModel?.Sn;
            base.OnTreeItemModelChanged(model);
            UnregisterInputSourceCardWebSocketTopics(sn);
            if (model is TreeDeviceItemModel treeDeviceItemModel && treeDeviceItemModel.Status == DeviceStatus.Online)
            {
                // A single-zone button is used for devices where IsJtDevice is true, where input
                // source is unsupported, or where video source is unsupported. A null SFConfig
                // makes the second clause true, so the right-hand dereference of SFConfig is never
                // reached.
                if (treeDeviceItemModel.DeviceModel.IsJtDevice() ||
                    (!(treeDeviceItemModel.DeviceModel.SFConfig?.ConfigInfo.VideoSource.InputSource.IsSupport ?? false) ||
                    !treeDeviceItemModel.DeviceModel.SFConfig.ConfigInfo.VideoSource.IsSupport))
                {
                    IsSingleZoneButton = true;
                }
                else
                {
                    IsSingleZoneButton = false;
                }
                InputSourceInfo = new InputSourceBase();
                // Loading ends here. IsOuterDisconnecte becomes true only if link state is shown,
                // a source is selected, that source is external (not IsInside), and it is not
                // linked.
                InputSourceInfo.SourceChanged = () =>
                {
                    IsLoading = false;
                    IsOuterDisconnecte = InputSourceInfo.ShowSourceLinkState && InputSourceInfo.SelectSourceModel != null && !InputSourceInfo.SelectSourceModel.IsInside && !InputSourceInfo.SelectSourceModel.IsLinked;
                };
                InputSourceInfo.TreeDeviceModel = treeDeviceItemModel;
                GetDatas();
            }
        }

        private void GetInputSourceInfo()
        {
            IsLoading = true;
            InputSourceInfo.HaveSourceConfig = true;//默认按单屏读取，只有多信源才会被改为false
            InputSourceInfo.ControlEnable = false;//默认按未配置读取
            // The completion result is ignored, so topics are subscribed after every completed
            // load, whether or not it succeeded. The push handlers therefore only run after
            // InputSourceInfo has been populated once.
            InputSourceInfo.ErrorUCViewMode.OnCompleteAction = (result) =>
            {
                SubScribe();
            };
            InputSourceInfo.ErrorUCViewMode.SetWorking();
            // Starts the read; the SourceChanged callback set in OnTreeItemModelChanged clears
            // IsLoading.
            InputSourceInfo.GetInputSourceMode();
        }

        protected override void OnCardClickAction(object obj)
        {
            // Clicking the card body behaves exactly like pressing the More button.
            this.MoreClickCommand.Execute(null);
        }

        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.InputSource;
        }

        public override void OnUnLoad()
        {
            var sn = CurrentDeviceModel?.Sn;
            UnregisterInputSourceCardWebSocketTopics(sn);
            base.OnUnLoad();
        }

        /// <summary>
        /// Must list the same topics and tag that SubScribe registers, or handlers for a previous
        /// device would remain active.
        /// </summary>
        private void UnregisterInputSourceCardWebSocketTopics(string? sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.screen_source_change, WsHandlerTag);
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.screen_source_state_change, WsHandlerTag);
        }

        private void SubScribe()
        {
            // Without a bound serial number there is nothing to subscribe to.
            if (string.IsNullOrEmpty(CurrentDeviceModel?.Sn))
            {
                return;
            }
            var m = WebSocketManager.Instance;
            m.RegisterTopicHandler(
                CurrentDeviceModel?.Sn,
                MessageTopic.screen_source_change,
                false,
                (topic, sn, data) =>
                {
                    // The topic and serial number are rechecked so that a push for another device
                    // cannot change this card's state.
                    if (topic == MessageTopic.screen_source_change.ToString())
                    {
                        if (sn.Equals(CurrentDeviceModel?.Sn))
                        {
                            var value = iJsonConvert.DeserializeObject<WSMessage<WSScreenSourceStateChange>>(Encoding.UTF8.GetString(data.Span));
                            NLogHelper.LogInfo($"InputSourceCard收到消息:{value}"); // 添加日志以查看接收到的消息
                            var screenSourceStateChange = value?.data;
                            if (screenSourceStateChange != null)
                            {
                                // 判断当前选中是否连接，当数据变更为外联模组断开时才变更成断开状态 
                                NLogHelper.LogInfo($"InputSourceCard收到消息screen_source_change:" + iJsonConvert.SerializeObject(screenSourceStateChange, 1)); // 添加日志以查看接收到的消息
                                // Here the pushed payload decides on its own: an internal source
                                // never counts as an external disconnection.
                                IsOuterDisconnecte = InputSourceInfo.ShowSourceLinkState && !screenSourceStateChange.IsInternalSource && screenSourceStateChange.SourceStatus == (int)ScreenStatus.SourceOff;
                            }

                        }
                    }
                    // Runs for every callback, including mismatched topics or serial numbers, and
                    // schedules a debounced full reload.
                    GetDatas();
                },
                tag: WsHandlerTag
                );
            m.RegisterTopicHandler(
                CurrentDeviceModel?.Sn,
                MessageTopic.screen_source_state_change,
                false,
                (topic, sn, data) =>
                {
                    if (topic == MessageTopic.screen_source_state_change.ToString())
                    {
                        var value = iJsonConvert.DeserializeObject<WSMessage<WSScreenSourceStateChange>>(Encoding.UTF8.GetString(data.Span));
                        NLogHelper.LogInfo($"InputSourceCard收到消息:{value}"); // 添加日志以查看接收到的消息
                        var tData = value?.data;
                        if (tData != null)
                        {
                            // 判断当前选中是否连接，当数据变更为外联模组断开时才变更成断开状态 
                            NLogHelper.LogInfo($"InputSourceCard收到消息screen_source_state_change:"+ iJsonConvert.SerializeObject(tData, 1)); // 添加日志以查看接收到的消息
                            // The flag is reset to connected first. It turns true only when a
                            // listed source whose name equals tData.Name is external, is checked,
                            // and is reported SourceOff. For example, an unchecked external source
                            // reporting SourceOff leaves it false.
                            IsOuterDisconnecte = false;
                            if(InputSourceInfo.InputSourceModels.Count > 0)
                            {
                                //联动判断下状态是否需要更改
                                var lianLinkD = InputSourceInfo.InputSourceModels.FirstOrDefault(r=>r.SourceName.Equals(tData.Name));
                                if(lianLinkD != null)
                                {
                                    IsOuterDisconnecte =  InputSourceInfo.ShowSourceLinkState && !lianLinkD.IsInside && lianLinkD.IsChecked && tData.SourceStatus == (int)ScreenStatus.SourceOff;
                                }
                            }
                        }
                    }
                },
                tag: WsHandlerTag
                );
        }

        public void GetDatas()
        {
            // Each call restarts the debounce window, so the read happens once after requests stop
            // arriving.
            _debouncer.Debounce(() =>
            {
                GetInputSourceInfo();
            });
        }
    }
}
