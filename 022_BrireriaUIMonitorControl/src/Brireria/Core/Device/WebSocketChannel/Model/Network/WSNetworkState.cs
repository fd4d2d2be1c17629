namespace Brireria.Core.Device.WebSocketChannel.Model.Network
{
	/// <summary>
	/// 设备推送的当前联网方式（topic NetState / device_net_switch 的 data）。
	/// NetworkType：0 无网络，1 有线，2 Wi-Fi，3 4G。
	/// </summary>
	public class WSNetworkState
	{
		public int NetworkType { get; set; }
	}
}
