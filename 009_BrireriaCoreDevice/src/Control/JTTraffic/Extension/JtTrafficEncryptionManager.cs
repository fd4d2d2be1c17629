/*
 * Stores each device's JT encryption config in the deviceextension table and caches it by serial
 * number; reads load from the database on a cache miss, and writes update the database before the
 * cache.
 */
using System.Collections.Concurrent;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Util;
using Brireria.Core.Device.Control.JTTraffic.Crypto;

namespace Brireria.Core.Device.Control.JTTraffic.Extension
{
	/// <summary>
	/// 按设备序列号保存 JT 数据加密配置（deviceextension 表，内存中缓存）
	/// </summary>
	public class JtTrafficEncryptionManager
	{
		public static JtTrafficEncryptionManager Instance { get; } = new JtTrafficEncryptionManager();

		private readonly ConcurrentDictionary<string, JtProtocolEncryptionConfig> _configs = new();

		public JtProtocolEncryptionConfig GetConfig(string sn)
		{
			// Under concurrent first reads the factory may run more than once, but only one value
			// is kept.
			return _configs.GetOrAdd(sn, key => DeviceExtensionModelConvert.FromProtocolEncryptionEntity(
				DeviceExtensionDBAccess.Instance.SelectBySnAndKey(key, DeviceExtensionKey.ProtocolEncryption)));
		}

		public void SetConfig(string sn, JtTrafficCipherType encryptionType, string secretKey)
		{
			var config = new JtProtocolEncryptionConfig(encryptionType, secretKey);
			DeviceExtensionDBAccess.Instance.AddOrUpdate(DeviceExtensionModelConvert.ToProtocolEncryptionEntity(sn, config));
			_configs[sn] = config;
		}

		public void ClearConfig(string sn)
		{
			DeviceExtensionDBAccess.Instance.DeleteBySnAndKey(sn, DeviceExtensionKey.ProtocolEncryption);
			// Caches None instead of removing the entry, so later reads skip the database.
			_configs[sn] = JtProtocolEncryptionConfig.None;
		}
	}
}
