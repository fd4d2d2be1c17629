using DB.DAL.DBModels;
using brireria.Core.Device.Model.Device;
using System.ComponentModel.DataAnnotations;

namespace brireria.Core.Device.DAL.DBModel
{
	/// <summary>
	/// 设备扩展数据实体
	/// </summary>
	[Serializable]
	public class DeviceExtensionEntity : DBBaseEntity
	{
		/// <summary>
		/// 主键：设备序列号_扩展类型，仅由 Sn + ExtensionKey 派生
		/// </summary>
		[Key]
		public string SnKey { get; private set; } = string.Empty;

		/// <summary>
		/// 设备序列号
		/// </summary>
		public string Sn { get; set; } = string.Empty;
		/// <summary>
		/// 扩展数据类型
		/// </summary>
		public int ExtensionKey { get; set; }
		/// <summary>
		/// 扩展数据内容 (JSON格式)
		/// </summary>
		public string ExtensionJson { get; set; } = string.Empty;

		/// <summary>
		/// SnKey has a private setter and is set only here. Call this after changing Sn or
		/// ExtensionKey and before saving, or the stored key no longer matches them.
		/// </summary>
		internal void PrepareForPersist()
		{
			SnKey = DeviceExtensionSnKey.Build(Sn, ExtensionKey);
		}
	}
}
