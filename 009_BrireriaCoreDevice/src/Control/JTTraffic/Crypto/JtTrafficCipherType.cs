namespace Brireria.Core.Device.Control.JTTraffic.Crypto
{
	/// <summary>
	/// JT 数据加密等级（与设备的加密等级取值相同）
	/// </summary>
	public enum JtTrafficCipherType
	{
		/// <summary>无加密</summary>
		None = 0,
		/// <summary>加密（8 字节密钥）</summary>
		Encrypted = 1,
	}
}
