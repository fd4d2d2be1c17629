/*
 * Holds the device's communication protocol as a plain integer code.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 设备使用的通讯协议
	/// </summary>
	public class SwitchingProtocol
	{
		public int Protocol { get; set; }
	}
}
