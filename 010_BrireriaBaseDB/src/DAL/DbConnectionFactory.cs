using System.Data.SQLite;

namespace Brireria.Base.DB.DAL
{
	/// <summary>
	/// 打开本地 SQLite 数据库连接；文件不存在时由 SQLite 新建
	/// </summary>
	internal static class DbConnectionFactory
	{
		/// <summary>
		/// 打开指定路径的数据库连接，调用方负责释放
		/// </summary>
		/// <param name="dbPath">数据库文件路径</param>
		public static SQLiteConnection Open(string dbPath)
		{
			var builder = new SQLiteConnectionStringBuilder { DataSource = dbPath };
			var connection = new SQLiteConnection(builder.ConnectionString);
			connection.Open();
			return connection;
		}
	}
}
