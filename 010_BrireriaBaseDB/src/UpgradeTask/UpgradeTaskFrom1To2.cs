/*
 * Adds the deviceGroupIndex table and two new columns to customserver.
 */
using System.Data;

using System.Data.SQLite;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
	/// <summary>
	/// DB 版本 1 → 2：
	/// 新增设备分组排序表 deviceGroupIndex，并为 customserver 表新增 ServiceType、DeviceSN 字段。
	/// </summary>
	public class UpgradeTaskFrom1To2 : AbsDbUpgradeTask
	{
		private const string CreateDeviceGroupIndexTableSql = @"
       CREATE TABLE IF NOT EXISTS deviceGroupIndex (
            `Id`  TEXT NOT NULL PRIMARY KEY,
            `OrderIndex`  int,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
           )";
		/// <summary>
		/// SQLite requires a non-null default when adding a NOT NULL column, so existing rows
		/// receive ServiceType 0. DeviceSN is nullable and reads NULL on old rows.
		/// </summary>
		private const string AlterCustomServerTableSql = @"ALTER TABLE customserver ADD COLUMN ServiceType INTEGER NOT NULL DEFAULT 0;";
		private const string AlterDeviceSNCustomServerTableSql = @"ALTER TABLE customserver ADD COLUMN DeviceSN TEXT;";

		/// <summary>
		/// 从旧版本数据库表升级到新的表结构
		/// </summary>
		/// <param name="connection">数据库连接</param>
		public override void Upgrade(IDbConnection connection)
		{
			// Unlike the IF NOT EXISTS create, SQLite rejects ADD COLUMN when the column already
			// exists, so the two ALTER statements fail on a table that already has them.
			Execute(connection, CreateDeviceGroupIndexTableSql);
			Execute(connection, AlterCustomServerTableSql);
			Execute(connection, AlterDeviceSNCustomServerTableSql);
		}

	}
}
