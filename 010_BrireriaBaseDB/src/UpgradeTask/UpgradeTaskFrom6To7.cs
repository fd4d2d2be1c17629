using System.Data;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
	/// <summary>
	/// DB 版本 6 → 7：
	/// 为 Playlist 表新增 TotalDuration INTEGER NOT NULL DEFAULT -1 字段（节目总时长）。
	/// </summary>
	public class UpgradeTaskFrom6To7 : AbsDbUpgradeTask
	{
		public override void Upgrade(IDbConnection connection)
		{
			// Existing rows get -1, since NOT NULL on ADD COLUMN needs a default.
			Execute(connection, "ALTER TABLE `Playlist` ADD COLUMN `TotalDuration` INTEGER NOT NULL DEFAULT -1;");
		}
	}
}
