namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 数据加密设置：Encry 为加密等级（0 无加密），密钥为 8 字节
	/// </summary>
	public class Encryption
	{
		public byte Encry { get; set; }

		public string Password { get; set; }

		public string PasswordKey { get; set; }

		public string OldPasswordKey { get; set; }
	}
}
