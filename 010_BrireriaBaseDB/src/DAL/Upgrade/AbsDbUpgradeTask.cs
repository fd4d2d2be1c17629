using System.Data;
using Dapper;

namespace Brireria.Base.DB.DAL.Upgrade
{
	/// <summary>
	/// 数据库单步升级任务：子类在 Upgrade 中执行本版本的 SQL
	/// </summary>
	public abstract class AbsDbUpgradeTask
	{
		/// <summary>
		/// 在已打开的连接上执行本步升级
		/// </summary>
		/// <param name="connection">数据库连接</param>
		public abstract void Upgrade(IDbConnection connection);

		/// <summary>
		/// 执行一条 SQL
		/// </summary>
		protected void Execute(IDbConnection connection, string sql)
		{
			connection.Execute(sql);
		}

		/// <summary>
		/// 在一个事务中依次执行多条 SQL，任一条失败则全部回滚
		/// </summary>
		protected void ExecuteTransaction(IDbConnection connection, List<string> sqlList)
		{
			using var transaction = connection.BeginTransaction();
			foreach (var sql in sqlList)
			{
				connection.Execute(sql, transaction: transaction);
			}
			transaction.Commit();
		}
	}
}
