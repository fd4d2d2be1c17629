using DB.DAL.DBModels;
using System.ComponentModel.DataAnnotations;

namespace brireria.Core.Device.DAL.DBModel
{
	/// <summary>
	/// 设备能力数据库实体
	/// </summary>
	public class DeviceCapabilitiesEntity : DBBaseEntity
	{
		/// <summary>
		/// 设备序列号 - 主键
		/// </summary>
		[Key]
		public string Sn { get; set; } = string.Empty;
		/// <summary>
		/// 能力数据的 JSON 序列化字符串
		/// </summary>
		public string CapabilitiesJson { get; set; } = string.Empty;
		/// <summary>
		/// 版本信息的 JSON 序列化字符串
		/// </summary>
		public string VersionJson { get; set; } = string.Empty;
	}
}
