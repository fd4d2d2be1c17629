namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备当前的连接方式（0 有线，1 AP，2 Wi-Fi；与 DeviceConnectType 的取值相同）
	/// </summary>
	public enum ConnectionMode
	{
		Ethernet = 0,
		Ap = 1,
		Wifi = 2,
	}
}
