/*
 * Adds four version-trace columns to DbVersion, each defaulting to 0.
 */
using System.Data;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
	public class UpgradeTaskFrom8To9 : AbsDbUpgradeTask
	{
		public override void Upgrade(IDbConnection connection)
		{
			// The 0 defaults fail the > 0 checks in DbClientVersionTrace, so the first launch
			// after this step never reports a lower-version session.
			Execute(connection, "ALTER TABLE `DbVersion` ADD COLUMN `MaxEverClientVersionCode` INTEGER NOT NULL DEFAULT 0;");
			Execute(connection, "ALTER TABLE `DbVersion` ADD COLUMN `LastRunClientVersionCode` INTEGER NOT NULL DEFAULT 0;");
			Execute(connection, "ALTER TABLE `DbVersion` ADD COLUMN `MaxEverDbVersion` INTEGER NOT NULL DEFAULT 0;");
			Execute(connection, "ALTER TABLE `DbVersion` ADD COLUMN `LastRunDbVersion` INTEGER NOT NULL DEFAULT 0;");
		}
	}
}
