/*
 * Brings the SQLite database from its recorded version up to a target version by walking a chain
 * of registered steps. A subclass constructor passes the target and calls AddUpgradeTask for each
 * from-to step. Upgrade reads the current version with GetLastVersion. On one connection it then
 * runs the step registered for that version and upserts the step's target into DBVersion under the
 * main name, repeating until the target is reached. A missing file, table or row, or a read error,
 * all count as version 0, so a new database needs a step keyed by 0.
 */
using System.IO;
using Brireria.Base.Log;
using Config;
using Dapper;

namespace Brireria.Base.DB.DAL.Upgrade
{
	/// <summary>
	/// 数据库版本升级：从库中记录的版本起，按注册的步骤逐版本升级到目标版本，每步完成后写回版本号
	/// </summary>
	public class DbUpgradeHelper
	{
		/// <summary>
		/// COLLATE NOCASE makes the table-name match case-insensitive.
		/// </summary>
		private const string TableExistsSql = "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = @Name COLLATE NOCASE;";

		private const string SelectVersionSql = "SELECT Version FROM DBVersion WHERE DbName = @DbName;";

		/// <summary>
		/// Upsert: the first save inserts the main row, and later saves hit the DbName conflict and
		/// update Version and UpdateTime instead.
		/// </summary>
		private const string SaveVersionSql = @"
INSERT INTO DBVersion (DbName, Version) VALUES (@DbName, @Version)
ON CONFLICT(DbName) DO UPDATE SET Version = excluded.Version, UpdateTime = CURRENT_TIMESTAMP;";

		/// <summary>
		/// 目标版本
		/// </summary>
		private readonly int _newVersion;

		/// <summary>
		/// 数据库文件路径
		/// </summary>
		private readonly string _dbPath;

		/// <summary>
		/// 起始版本 → (目标版本, 升级任务)
		/// </summary>
		private readonly Dictionary<int, (int ToVersion, AbsDbUpgradeTask Task)> _upgradeTasks = new();

		/// <param name="newVersion">本次运行要求的数据库版本</param>
		protected DbUpgradeHelper(int newVersion)
		{
			_newVersion = newVersion;
			_dbPath = CommonFolderHelper.DbPath;
		}

		/// <summary>
		/// 读取库中记录的版本；库文件或版本表不存在时为 0
		/// </summary>
		public int GetLastVersion()
		{
			// Checked first so a missing path is not opened, since opening an SQLite path creates
			// the file.
			if (!File.Exists(_dbPath))
			{
				return 0;
			}

			try
			{
				using var connection = DbConnectionFactory.Open(_dbPath);
				if (connection.ExecuteScalar<long>(TableExistsSql, new { Name = "DBVersion" }) == 0)
				{
					return 0;
				}

				// Null when the table exists but has no main row, which maps to 0.
				return connection.ExecuteScalar<int?>(SelectVersionSql, new { DbName = DbVersionDataAccess.MainDbName }) ?? 0;
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"读取数据库版本失败 {_dbPath}", ex);
				return 0;
			}
		}

		/// <summary>
		/// 注册一步升级
		/// </summary>
		protected void AddUpgradeTask(int fromVersion, int toVersion, AbsDbUpgradeTask task)
		{
			// Keyed by start version, so registering the same fromVersion again replaces the
			// earlier step.
			_upgradeTasks[fromVersion] = (toVersion, task);
		}

		/// <summary>
		/// 升级到目标版本；某步失败则停在上一步完成的版本
		/// </summary>
		/// <returns>是否已达到目标版本</returns>
		public bool Upgrade()
		{
			var version = GetLastVersion();
			if (version >= _newVersion)
			{
				return true;
			}

			try
			{
				using var connection = DbConnectionFactory.Open(_dbPath);
				// Example: at version 1 with steps 1→2 and 2→4 and a target of 4, both steps run
				// and the loop ends at 4; a step whose ToVersion overshoots the target also ends
				// it.
				while (version < _newVersion)
				{
					if (!_upgradeTasks.TryGetValue(version, out var step))
					{
						NLogHelper.LogError(LogModuleType.DataBase, $"数据库升级缺少从版本 {version} 开始的步骤");
						return false;
					}

					// The version is written after each step, so a failure leaves DBVersion at the
					// last finished step and the next call resumes from there.
					step.Task.Upgrade(connection);
					connection.Execute(SaveVersionSql, new { DbName = DbVersionDataAccess.MainDbName, Version = step.ToVersion });
					NLogHelper.LogInfo(LogModuleType.DataBase, $"数据库升级 {version} -> {step.ToVersion}");
					version = step.ToVersion;
				}

				return true;
			}
			catch (Exception ex)
			{
				NLogHelper.LogError(LogModuleType.DataBase, $"数据库升级失败，停在版本 {version}", ex);
				return false;
			}
		}
	}
}
