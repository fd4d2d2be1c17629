/*
 * Rebuilds customserver because SQLite's ALTER TABLE cannot change a primary key. The steps are
 * rename, create, copy, drop and unique index, all passed as one list to ExecuteTransaction.
 */
using System.Data;

using System.Data.SQLite;
using Brireria.Base.DB.DAL;
using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
    public class UpgradeTaskFrom4To5 : AbsDbUpgradeTask
    {
        /// <summary>
        /// The rename must come first to free the CustomServer name, since otherwise IF NOT EXISTS
        /// would skip the create. The copy omits Id, so AUTOINCREMENT numbers the rows afresh. Old
        /// rows were unique by address, so the unique index built afterwards cannot collide.
        /// </summary>
        private static readonly List<string> SqlList = new()
        {
            // 1. 备份旧表
            "ALTER TABLE CustomServer RENAME TO CustomServer_old;",
            // 2. 创建新表
            @"
            CREATE TABLE IF NOT EXISTS CustomServer (
                `Id`          INTEGER PRIMARY KEY AUTOINCREMENT,
                `Address`     TEXT    NOT NULL,
                `ServiceType` INTEGER NOT NULL,
                `DeviceSN`    TEXT,
                `State`       INTEGER NOT NULL DEFAULT 1,
                `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
                `UpdateTime`  DATETIME DEFAULT CURRENT_TIMESTAMP
            );",
            // 3. 迁移数据（保留所有行）
            @"
            INSERT INTO CustomServer (`Address`,`ServiceType`,`DeviceSN`,`State`,`CreatedTime`,`UpdateTime`)
            SELECT  `Address`,`ServiceType`,`DeviceSN`,`State`,`CreatedTime`,`UpdateTime`
            FROM    CustomServer_old;",
            // 4. 删除旧表
            "DROP TABLE CustomServer_old;",
            // 5. 创建 (Address,ServiceType) 唯一索引
            @"
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomServer_Address_ServiceType
            ON CustomServer(`Address`,`ServiceType`);"
        };

        public override void Upgrade(IDbConnection connection) => ExecuteTransaction(connection, SqlList);
    }
}
