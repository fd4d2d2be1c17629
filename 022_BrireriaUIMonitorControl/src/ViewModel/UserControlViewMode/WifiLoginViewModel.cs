/*
 * Lets the user enter a password for a chosen Wi-Fi network and asks the network service to
 * connect with it, closing the login window as soon as the request is sent. Success is not taken
 * from the request reply but from the device's pushed NetState messages, which the caller
 * subscribes to with RegisterWifiConnectStateSubscription. StartConnAction fires when the request
 * starts, and EndConnAction fires when a Wi-Fi state arrives or the request fails. Both end paths
 * share EndConnection, which also drops the NetState handler, so the subscription has to be
 * registered before confirming for the stored serial number to be set.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// Wi-Fi 密码登录窗口：用输入的密码连接选中的 Wi-Fi。连接请求发出后窗口关闭；
    /// 连接结果由设备推送的联网状态（NetState）告知。
    /// </summary>
    public class WifiLoginViewModel : ViewModelBase
    {
        /// <summary>
        /// The same tag is passed when registering and unregistering, so EndConnection removes only
        /// the handler this view model added.
        /// </summary>
        private const string WsHandlerTag = nameof(WifiLoginViewModel);

        /// <summary>
        /// NetState 中表示 Wi-Fi 联网的类型
        /// </summary>
        private const int WifiNetworkType = 2;

        /// <summary>
        /// Serial number saved at subscription time; EndConnection needs it to unregister, and it
        /// stays null if no subscription was made.
        /// </summary>
        private string _sn;
        private WifiConfigInfo _wifiInfo;
        private string _password;

        /// <summary>
        /// 要连接的 Wi-Fi
        /// </summary>
        public WifiConfigInfo WifiInfo
        {
            get => _wifiInfo;
            private set => SetProperty(ref _wifiInfo, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        /// <summary>
        /// 开始连接时调用（列表行显示“连接中”）
        /// </summary>
        public Action StartConnAction { get; set; }

        /// <summary>
        /// 连接结束（成功或失败）时调用
        /// </summary>
        public Action EndConnAction { get; set; }

        public ICommand ConfirmCommand => new DelegateCommand<Window>(OnConfirm);

        public void UpdateScreenInfo(WifiConfigInfo wifiConfigInfo)
        {
            WifiInfo = wifiConfigInfo;
        }

        /// <summary>
        /// 订阅设备的联网状态：设备改由 Wi-Fi 联网即视为连接完成
        /// </summary>
        public void RegisterWifiConnectStateSubscription(string sn)
        {
            _sn = sn;
            // The handler stays registered while messages of other network types arrive; only a
            // Wi-Fi state ends the connection and unregisters it.
            WebSocketManager.Instance.RegisterTopicHandler(sn, MessageTopic.NetState, true, (topic, messageSn, data) =>
            {
                var message = iJsonConvert.DeserializeObject<WSMessage<WSNetworkState>>(Encoding.UTF8.GetString(data.Span));
                if (message?.data?.NetworkType == WifiNetworkType)
                {
                    NLogHelper.LogDebug($"WIFI【{WifiInfo?.Name}】已连接");
                    EndConnection();
                }
            }, WsHandlerTag);
        }

        private void OnConfirm(Window window)
        {
            if (WifiInfo == null)
            {
                return;
            }

            NLogHelper.LogDebug($"连接WIFI【{WifiInfo.Name}】开始");
            StartConnAction?.Invoke();
            NetWorkService.Instance.TryConnect(WifiInfo.Name, Password, false, WifiInfo.Security, result =>
            {
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug($"连接WIFI【{WifiInfo.Name}】请求成功");
                    return;
                }

                NLogHelper.LogDebug($"连接WIFI【{WifiInfo.Name}】失败【{result?.Code}】");
                EndConnection();
                // Failure code -1004 picks the timeout message; any other code, or a null result,
                // picks the generic error-code message.
                var key = result?.Code == -1004 ? "ScreenCtl_SetErrorTimeout" : "ScreenCtl_SetReturnErrorCode";
                Application.Current?.Dispatcher.InvokeAsync(() => ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(key), ResultType.Error));
            });
            // The window closes right after the request is issued, without waiting for the result
            // callback.
            window?.Close();
        }

        private void EndConnection()
        {
            WebSocketManager.Instance.UnregisterTopicHandler(_sn, MessageTopic.NetState, WsHandlerTag);
            // EndConnAction runs on the application dispatcher; when Application.Current is null
            // it is not run at all.
            Application.Current?.Dispatcher.InvokeAsync(() => EndConnAction?.Invoke());
        }
    }
}
