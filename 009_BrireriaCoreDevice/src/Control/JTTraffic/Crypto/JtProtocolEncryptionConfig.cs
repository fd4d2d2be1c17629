/*
 * Immutable per-device JT encryption setting: a cipher level and a key, with None as one shared
 * disabled instance.
 */
namespace Brireria.Core.Device.Control.JTTraffic.Crypto
{
	/// <summary>
	/// 一台设备的 JT 数据加密配置
	/// </summary>
	public sealed class JtProtocolEncryptionConfig
	{
		public static JtProtocolEncryptionConfig None { get; } = new JtProtocolEncryptionConfig(JtTrafficCipherType.None, string.Empty);

		public JtProtocolEncryptionConfig(JtTrafficCipherType encryptionType, string secretKey)
		{
			EncryptionType = encryptionType;
			// A null key becomes empty, so SecretKey is never null.
			SecretKey = secretKey ?? string.Empty;
		}

		public JtTrafficCipherType EncryptionType { get; }

		public string SecretKey { get; }

		public bool IsEnabled => EncryptionType != JtTrafficCipherType.None;
	}
}
