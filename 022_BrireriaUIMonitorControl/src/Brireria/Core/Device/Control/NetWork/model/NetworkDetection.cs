/*
 * Body listing the device's network-detection address configurations; the list starts empty rather
 * than null.
 */
namespace Brireria.Core.Device.Control.NetWork.model
{
	/// <summary>
	/// 设备的网络检测地址列表（读写网络检测时的正文）
	/// </summary>
	public class NetworkDetection
	{
		public List<NetworkConfig> networkConfigs { get; set; } = new List<NetworkConfig>();
	}
}
