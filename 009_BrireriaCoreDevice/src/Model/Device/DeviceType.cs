namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备类型
	/// </summary>
	public enum DeviceType
	{
		/// <summary>局域网发现的普通设备</summary>
		CommonDevice = 0,
		Terminal,
		VirtualDevice,
		Cloud,
		Nvr,
		DigitalWhiteboard,
		Box,
		SumagereceiveCard,
		Cabot,
		BDR,
	}
}
