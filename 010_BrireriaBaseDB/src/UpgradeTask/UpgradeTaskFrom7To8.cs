using System.Data;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
    /// <summary>
    /// DB 版本 7 → 8：
    /// 为 Playlist 表新增 JTProgramId INTEGER NOT NULL DEFAULT -1 字段。
    /// </summary>
    public class UpgradeTaskFrom7To8 : AbsDbUpgradeTask
    {
        public override void Upgrade(IDbConnection connection)
        {
            // Existing rows get -1, since NOT NULL on ADD COLUMN needs a default.
            Execute(connection, "ALTER TABLE `Playlist` ADD COLUMN `JTProgramId` INTEGER NOT NULL DEFAULT -1;");
        }
    }
}
