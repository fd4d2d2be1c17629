/*
 * Removes the handlers that a home-page card registered under one tag for a device's global
 * WebSocket topics, which is done when the card switches devices. Both public entry points forward
 * to one private routine. That routine asks the shared WebSocketManager instance to drop the
 * tagged handler for nine fixed topics: play events, FPGA state, memory, CPU and board
 * temperature, output-port network, fan speed, and media success and error.
 */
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
        /// Single-device and group cards unregister the same topic list, so a change to that list
        /// affects both.
        /// </summary>
        public static void UnregisterSingleDeviceCard(string sn, string tag) => UnregisterAllTopics(sn, tag);

        public static void UnregisterGroupDeviceCard(string sn, string tag) => UnregisterAllTopics(sn, tag);

        private static void UnregisterAllTopics(string sn, string tag)
        {
            // A null or empty serial number means no device was bound, so nothing is unregistered.
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            var m = WebSocketManager.Instance;
            m.UnregisterTopicHandler(sn, MessageTopic.play_event, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.monitor_fpga_state, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.monitor_memory_info, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.monitor_cpu_temperature, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.monitor_board_temperature, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.device_out_port_net, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.monitor_fan_speed, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.media_success, tag);
            m.UnregisterTopicHandler(sn, MessageTopic.media_error, tag);
        }
    }
}
