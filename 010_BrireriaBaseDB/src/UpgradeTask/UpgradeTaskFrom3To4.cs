/*
 * Adds a BatchId text column to taskcenter; rows that existed before the upgrade read it as an
 * empty string.
 */
using System.Data;

using System.Data.SQLite;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
	public class UpgradeTaskFrom3To4 : AbsDbUpgradeTask
	{
		private const string AlterTaskCenterTableSql = @"ALTER TABLE taskcenter ADD COLUMN BatchId TEXT DEFAULT '';";

		public override void Upgrade(IDbConnection connection)
		{
			Execute(connection, AlterTaskCenterTableSql);
		}
	}
}
