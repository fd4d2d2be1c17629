/*
 * Singleton that labels a JT response by the device's encryption config; both paths return the
 * bytes unchanged, as NotEnabled or UnsupportedCipher, and Success is never returned here.
 */
using Brireria.Base.Log;
using Brireria.Core.Device.Control.JTTraffic.Crypto;

namespace Brireria.Core.Device.Control.JTTraffic.Extension
{
	/// <summary>
	/// JT 回应解密。加密算法由设备决定，代码中没有给出加密等级对应的算法，
	/// 启用加密的设备的回应按 UnsupportedCipher 原样交给调用方。
	/// </summary>
	public class JtTrafficCryptoService
	{
		public static JtTrafficCryptoService Instance { get; } = new JtTrafficCryptoService();

		public (JtTrafficDecryptResult, byte[]) TryDecryptResponse(JtProtocolEncryptionConfig config, byte[] trafficData, string sn)
		{
			// A null config counts as encryption off.
			if (config == null || !config.IsEnabled)
			{
				return (JtTrafficDecryptResult.NotEnabled, trafficData);
			}

			NLogHelper.LogWarn(LogModuleType.Device, $"JT trafficData 加密等级 {config.EncryptionType} 没有可用的解密算法 SN={sn}");
			return (JtTrafficDecryptResult.UnsupportedCipher, trafficData);
		}
	}
}
