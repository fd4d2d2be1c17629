/*
 * Fan-speed push carrying the current value and whether the device flags it as abnormal.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model.Device
{
	/// <summary>
	/// 风扇转速推送（monitor_fan_speed），转速单位 r/m
	/// </summary>
	public class WSFanSpeed
	{
		public int Value { get; set; }

		public bool IsAbnormality { get; set; }
	}
}
