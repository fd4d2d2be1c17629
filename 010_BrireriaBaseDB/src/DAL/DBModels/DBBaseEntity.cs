namespace DB.DAL.DBModels
{
	/// <summary>
	/// 数据库实体基类：各表共有的状态与时间列
	/// </summary>
	public class DBBaseEntity
	{
		/// <summary>
		/// 状态，1 为有效
		/// </summary>
		public int State { get; set; } = 1;

		/// <summary>
		/// 创建时间
		/// </summary>
		public DateTime CreatedTime { get; set; } = DateTime.Now;

		/// <summary>
		/// 更新时间，每次 Update 时刷新
		/// </summary>
		public DateTime UpdateTime { get; set; } = DateTime.Now;
	}
}
