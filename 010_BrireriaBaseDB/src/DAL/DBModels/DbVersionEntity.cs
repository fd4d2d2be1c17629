using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Base.DB.DAL.DBModels
{
	/// <summary>
	/// DBVersion 表：数据库版本与客户端版本轨迹
	/// </summary>
	public class DbVersionEntity : DBBaseEntity
	{
		/// <summary>
		/// 库名，主库记录见 DbVersionDataAccess.GetMainDb
		/// </summary>
		[Key]
		public string DbName { get; set; }

		/// <summary>
		/// 当前数据库版本
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// 历史运行过的最高客户端版本码
		/// </summary>
		public long MaxEverClientVersionCode { get; set; }

		/// <summary>
		/// 上次运行的客户端版本码
		/// </summary>
		public long LastRunClientVersionCode { get; set; }

		/// <summary>
		/// 历史运行过的最高数据库版本
		/// </summary>
		public int MaxEverDbVersion { get; set; }

		/// <summary>
		/// 上次运行的数据库版本
		/// </summary>
		public int LastRunDbVersion { get; set; }
	}
}
