namespace Brireria.Core.Device.Control.JTTraffic.Extension
{
	/// <summary>
	/// JT 回应解密结果
	/// </summary>
	public enum JtTrafficDecryptResult
	{
		Success,
		/// <summary>设备未启用加密，数据原样使用</summary>
		NotEnabled,
		/// <summary>没有该加密等级的算法，数据原样使用</summary>
		UnsupportedCipher,
	}
}
