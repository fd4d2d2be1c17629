using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    /// <summary>
    /// 取消各首页卡片在切换设备时注册的全局 WebSocket topic。
    /// </summary>
    internal static class ErrorInfoWebSocketRegistration
    {
        /// <summary>
        /// Single and group cards currently remove the same topic set.
        /// </summary>
        public static void UnregisterSingleDeviceCard(string sn, string tag) => UnregisterAllTopics(sn, tag);

        public static void UnregisterGroupDeviceCard(string sn, string tag) => UnregisterAllTopics(sn, tag);

        /// <summary>
        /// Removes only the handlers registered under this tag for these nine topics, so handlers
        /// other components hold on the same device stay. A null or empty sn does nothing.
        /// </summary>
        private static void UnregisterAllTopics(string sn, string tag)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            var m = WebSocketManager.Instance;
            m.UnregisterTopicHandler(sn, MessageTopic.device_video_check, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.display_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.music_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.command_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.ir_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.usb_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.sensor_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.app_control_status, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.platform_control_status, tag);
        }
    }
}
