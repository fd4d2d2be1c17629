/*
 * Connects a device to a Wi-Fi network named by the user. OnConfirm sends the request and reports
 * only failures itself. Success is reported by a NetState subscription that must first be
 * registered with RegisterWifiConnectStateSubscription; it shows a message when the device reports
 * Wi-Fi and then removes itself. Both paths show their message box through the UI dispatcher.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 连接其他（隐藏）Wi-Fi：按输入的名称与密码连接，连接结果由设备推送的联网状态告知
    /// </summary>
    public class WiFiConnectVM : ViewModelBase
    {
        /// <summary>
        /// The same tag is used to register and to unregister, so only this handler is removed.
        /// </summary>
        private const string WsHandlerTag = nameof(WiFiConnectVM);

        /// <summary>
        /// NetState 中表示 Wi-Fi 联网的类型
        /// </summary>
        private const int WifiNetworkType = 2;

        private string _ssid;
        private string _password;

        /// <summary>
        /// 选中的设备树节点
        /// </summary>
        public TreeItemModel deviceMpdel { get; set; }

        public string SSID
        {
            get => _ssid;
            set => SetProperty(ref _ssid, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public ICommand ConfirmCommand => new DelegateCommand<Window>(OnConfirm);

        public void RegisterWifiConnectStateSubscription()
        {
            // Only device nodes can be subscribed; a group node or null does nothing.
            if (deviceMpdel is not TreeDeviceItemModel treeDeviceItemModel)
            {
                return;
            }

            var sn = treeDeviceItemModel.DeviceModel.Sn;
            WebSocketManager.Instance.RegisterTopicHandler(sn, MessageTopic.NetState, true, (topic, messageSn, data) =>
            {
                // The payload is UTF-8 JSON, and other network types are ignored while the handler
                // stays registered.
                var message = iJsonConvert.DeserializeObject<WSMessage<WSNetworkState>>(Encoding.UTF8.GetString(data.Span));
                if (message?.data?.NetworkType == WifiNetworkType)
                {
                    // One-shot: the first Wi-Fi state removes the handler before the message is
                    // shown.
                    WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.NetState, WsHandlerTag);
                    Application.Current?.Dispatcher.InvokeAsync(() => ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_NetWorkWifiConnected"), ResultType.Success));
                }
            }, WsHandlerTag);
        }

        private void OnConfirm(Window window)
        {
            // A blank name is ignored and the window stays open.
            if (string.IsNullOrWhiteSpace(SSID))
            {
                return;
            }

            NLogHelper.LogDebug($"连接其他WIFI【{SSID}】开始");
            // The name is trimmed and a null password is sent as empty; the device is taken from
            // the tree node, or null if the node is not a device node.
            NetWorkService.Instance.TryConnect(SSID.Trim(), Password ?? "", true, "", result =>
            {
                if (result == null || !result.IsSuccess)
                {
                    NLogHelper.LogDebug($"连接其他WIFI【{SSID}】失败【{result?.Code}】");
                    // Code -1004 selects the timeout message; any other failure, including a null
                    // result, selects the generic error text.
                    var key = result?.Code == -1004 ? "ScreenCtl_SetErrorTimeout" : "ScreenCtl_SetReturnErrorCode";
                    Application.Current?.Dispatcher.InvokeAsync(() => ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(key), ResultType.Error));
                }
            }, (deviceMpdel as TreeDeviceItemModel)?.DeviceModel);
            // Closes right away, without waiting for the result.
            window?.Close();
        }
    }
}
