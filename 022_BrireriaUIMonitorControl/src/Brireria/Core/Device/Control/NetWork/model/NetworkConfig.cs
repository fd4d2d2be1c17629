/*
 * Carries one network check address, whether it is enabled, and its type code.
 */
namespace Brireria.Core.Device.Control.NetWork.model
{
	/// <summary>
	/// 一个网络检测地址。type 0 为用户添加的地址，2 为云平台地址（其余为设备内置）。
	/// </summary>
	public class NetworkConfig
	{
		public string address { get; set; }

		public bool enable { get; set; }

		public int type { get; set; }
	}
}
