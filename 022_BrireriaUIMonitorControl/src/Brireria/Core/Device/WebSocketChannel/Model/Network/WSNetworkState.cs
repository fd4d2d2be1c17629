namespace Brireria.Core.Device.WebSocketChannel.Model.Network
{
	/// <summary>
	/// 设备网络主链路推送（device_net_switch / NetState 的 data），NetworkType 取 NetType 的值
	/// </summary>
	public class WSNetworkState
	{
		public int NetworkType { get; set; }
	}
}
