using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Base.DB.DAL.DBModels
{
	/// <summary>
	/// mediastore 表：媒体库中的一个文件
	/// </summary>
	public class MediaStoreEntity : DBBaseEntity
	{
		[Key]
		public string Uuid { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// 媒体类型（MediaStoreType 的名称）
		/// </summary>
		public string MediaType { get; set; }

		public string FilePath { get; set; }

		public string ThumbPath { get; set; }

		public long FileSize { get; set; }

		/// <summary>
		/// 时长（毫秒）
		/// </summary>
		public long Duraion { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public string Md5 { get; set; }

		public string ExtraJson { get; set; }

		/// <summary>
		/// 是否为AI生成
		/// </summary>
		public bool IsAiGenerated { get; set; }

		/// <summary>
		/// 文件最后修改时间
		/// </summary>
		public DateTime LastWriteTime { get; set; }
	}
}
