/*
 * Adds the DeviceRelatedPrograms table in a single create statement.
 */
using System.Data;

using System.Data.SQLite;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
	public class UpgradeTaskFrom2To3 : AbsDbUpgradeTask
	{
		/// <summary>
		/// Sn is the primary key, so each device has at most one row holding one ProgramId and its
		/// Programtype.
		/// </summary>
		private const string CREATE_DEVICE_RELATED_PROGRAMS_TABLE_SQL = @"
       CREATE TABLE IF NOT EXISTS DeviceRelatedPrograms (
            `Sn`  TEXT NOT NULL PRIMARY KEY,
            `ProgramId` TEXT NOT NULL,
            `Programtype` INTEGER NOT NULL,
            `State` INTEGER NOT NULL DEFAULT 1,
            `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
            `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
           );
        ";

		public override void Upgrade(IDbConnection connection)
		{
			Execute(connection, CREATE_DEVICE_RELATED_PROGRAMS_TABLE_SQL);
		}
	}
}
