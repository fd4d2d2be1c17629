namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备网口连接方式（0 有线）
	/// </summary>
	public enum DeviceConnectType
	{
		Ethernet = 0,
		Ap = 1,
		Wifi = 2,
		有线 = Ethernet,
		无线AP = Ap,
		无线STA = Wifi,
	}
}
