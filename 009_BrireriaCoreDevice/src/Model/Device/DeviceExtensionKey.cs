namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备扩展数据类型，按整数值存入 deviceextension 表
	/// </summary>
	public enum DeviceExtensionKey
	{
		/// <summary>流媒体协议加密配置</summary>
		ProtocolEncryption = 0,
	}
}
