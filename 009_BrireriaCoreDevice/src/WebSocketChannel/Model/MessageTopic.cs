/*
 * Topic name constants that WebSocketManager compares, by exact case-sensitive value, with the
 * topic field of each incoming message. Some constants are aliases assigned from another constant,
 * so they hold the same string and select the same messages. The device must send the value, not
 * the constant name.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model
{
	/// <summary>
	/// 设备 WebSocket 推送的 topic。几个名称指同一 topic：GPS 的三个名称；
	/// 单设备卡片的 player_play_event、Hardware_FpGAState 即分组卡片的 play_event、monitor_fpga_state
	/// </summary>
	public static class MessageTopic
	{
		/// <summary>
		/// The values mix PascalCase, upper case and snake_case. Each must be written exactly as
		/// the device sends it, because matching uses ordinal string equality.
		/// </summary>
		public const string TimeChanged = "TimeChanged";
		public const string NetState = "NetState";
		public const string GPS_REAL_TIME_INFO = "GPS_REAL_TIME_INFO";
		/// <summary>
		/// GPSInfo and WsMsgGPSInfo are the same string as GPS_REAL_TIME_INFO, so a handler
		/// registered under any of the three receives every GPS message.
		/// </summary>
		public const string GPSInfo = GPS_REAL_TIME_INFO;
		public const string WsMsgGPSInfo = GPS_REAL_TIME_INFO;
		public const string MFNInfo = "MFNInfo";
		public const string SensorBoardInfo = "SensorBoardInfo";
		public const string LoraState = "LoraState";
		/// <summary>
		/// The constant name differs from its topic value; only the value is matched.
		/// </summary>
		public const string WsPortLoadInfo = "monitor_led_ports_load_info";
		public const string WsScreenConfigResult = "screen_display_configScreen_result";
		public const string screen_source_change = "screen_source_change";
		public const string screen_source_state_change = "screen_source_state_change";
		public const string avstream_cmd_switch_ack = "avstream_cmd_switch_ack";
		public const string av_event_play = "av_event_play";
		public const string av_event_play_region_program = "av_event_play_region_program";
		public const string play_event = "play_event";
		/// <summary>
		/// Alias: registering for player_play_event is the same as registering for play_event.
		/// </summary>
		public const string player_play_event = play_event;
		public const string media_success = "media_success";
		public const string media_error = "media_error";
		public const string monitor_fpga_state = "monitor_fpga_state";
		/// <summary>
		/// Alias of monitor_fpga_state; both names select the same messages.
		/// </summary>
		public const string Hardware_FpGAState = monitor_fpga_state;
		public const string monitor_memory_info = "monitor_memory_info";
		public const string monitor_cpu_temperature = "monitor_cpu_temperature";
		public const string monitor_board_temperature = "monitor_board_temperature";
		public const string monitor_fan_speed = "monitor_fan_speed";
		public const string monitor_udisk_mount = "monitor_udisk_mount";
		public const string monitor_udisk_remount = "monitor_udisk_remount";
		public const string device_out_port_net = "device_out_port_net";
		public const string device_net_switch = "device_net_switch";
		public const string device_net_mobile_level = "device_net_mobile_level";
		public const string device_video_check = "device_video_check";
		public const string display_control_status = "display_control_status";
		public const string music_control_status = "music_control_status";
		public const string command_control_status = "command_control_status";
		public const string ir_control_status = "ir_control_status";
		public const string usb_control_status = "usb_control_status";
		public const string sensor_control_status = "sensor_control_status";
		public const string app_control_status = "app_control_status";
		public const string platform_control_status = "platform_control_status";
	}
}
