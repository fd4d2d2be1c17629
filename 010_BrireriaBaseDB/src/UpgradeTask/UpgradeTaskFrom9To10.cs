/*
 * Adds the deviceextension table if it is absent.
 */
using System.Data;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
    public class UpgradeTaskFrom9To10 : AbsDbUpgradeTask
    {
        /// <summary>
        /// SnKey is the primary key, while Sn and ExtensionKey are separate columns, so one device
        /// may have several rows. ExtensionJson is NOT NULL with a default of '', so an insert that
        /// omits it stores an empty string.
        /// </summary>
        private const string CreateDeviceExtensionTableSql = @"
        CREATE TABLE IF NOT EXISTS `deviceextension` (
            `SnKey` TEXT NOT NULL PRIMARY KEY,
            `Sn` TEXT NOT NULL,
            `ExtensionKey` INTEGER NOT NULL,
            `ExtensionJson` TEXT NOT NULL DEFAULT '',
            `uuid` TEXT,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
        )";

        public override void Upgrade(IDbConnection connection)
        {
            Execute(connection, CreateDeviceExtensionTableSql);
        }
    }
}
