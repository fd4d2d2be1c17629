namespace Brireria.Core.Device.WebSocketChannel.Model.Network
{
	/// <summary>
	/// 设备当前主链路类型（device_net_switch 的 networkType）
	/// </summary>
	public enum NetType
	{
		None = 0,
		Wire = 1,
		WiFi = 2,
		Mobile4g = 3,
	}
}
