/*
 * Pairs one reported device address with how it is reached.
 */
namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备搜索回包中的一个地址及其连接方式
	/// </summary>
	public class IpBean
	{
		public string ip { get; set; }

		public DeviceConnectType type { get; set; }
	}
}
