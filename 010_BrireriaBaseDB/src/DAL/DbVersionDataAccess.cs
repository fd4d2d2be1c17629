/*
 * Gives access to the DBVersion table through DataAccessBase, keyed by database name. A lazily
 * created shared instance uses the parameterless base constructor, and a public constructor takes
 * another path. GetMainDb looks up the row keyed by MainDbName.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.DB.DAL.DBModels;

namespace Brireria.Base.DB.DAL
{
	/// <summary>
	/// DBVersion 表访问
	/// </summary>
	public class DbVersionDataAccess : DataAccessBase<DbVersionEntity>
	{
		/// <summary>
		/// 主库记录的库名
		/// </summary>
		internal const string MainDbName = "main";

		private static readonly object SyncRoot = new object();
		private static DbVersionDataAccess _instance;

		/// <summary>
		/// 默认数据库的单例
		/// </summary>
		public static DbVersionDataAccess Instance
		{
			get
			{
				// Double-checked locking: the outer check skips the lock once the instance exists,
				// and the inner check stops two threads that both saw null from each creating one.
				if (_instance == null)
				{
					lock (SyncRoot)
					{
						if (_instance == null)
						{
							_instance = new DbVersionDataAccess();
						}
					}
				}
				return _instance;
			}
		}

		private DbVersionDataAccess()
		{
		}

		/// <param name="dbPath">数据库文件路径</param>
		public DbVersionDataAccess(string dbPath) : base(dbPath)
		{
		}

		/// <summary>
		/// 读取主库的版本记录，不存在时为 null
		/// </summary>
		public DbVersionEntity GetMainDb()
		{
			return SelectByPrimaryKey(MainDbName);
		}
	}
}
