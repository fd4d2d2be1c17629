/*
 * Adds the AiBeautifyPage table and an index on its PlayListUuid column, creating the table and
 * the index as two separate statements.
 */
using System.Data;

using Brireria.Base.DB.DAL.Upgrade;

namespace Brireria.Base.DB.UpgradeTask
{
    /// <summary>
    /// DB 版本 10 → 11：
    /// 创建 AiBeautifyPage 表及其 PlayListUuid 索引；使用 SQLite `IF NOT EXISTS`，若已存在则不会重复创建。
    /// </summary>
    public class UpgradeTaskFrom10To11 : AbsDbUpgradeTask
    {
        /// <summary>
        /// Kind, CanRevertToOriginal and AiNotifyState default to 0, but BeautifyStatus is NOT NULL
        /// with no default, so every insert must supply it.
        /// </summary>
        private const string CreateTableOnlySql = @"
CREATE TABLE IF NOT EXISTS `AiBeautifyPage` (
    `PlayListUuid_PageUuid` TEXT NOT NULL PRIMARY KEY,
    `PlayListUuid` TEXT NOT NULL,
    `PageUuid` TEXT NOT NULL,
    `Kind` INTEGER NOT NULL DEFAULT 0,
    `TaskId` TEXT,
    `BeautifyStatus` INTEGER NOT NULL,
    `CanRevertToOriginal` INTEGER NOT NULL DEFAULT 0,
    `PageImageMd5` TEXT,
    `AiNotifyState` INTEGER NOT NULL DEFAULT 0,
    `State` INTEGER NOT NULL DEFAULT 1,
    `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
    `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
)";

        private const string CreateIndexSql = @"
CREATE INDEX IF NOT EXISTS `IX_AiBeautifyPage_PlayListUuid` ON `AiBeautifyPage` (`PlayListUuid`)";

        /// <summary>
        /// Holds the same table definition plus the index in one text, separated by a semicolon. A
        /// column change in CreateTableOnlySql has to be repeated here for both to describe the
        /// same schema.
        /// </summary>
        public const string CreateTableSql = @"
CREATE TABLE IF NOT EXISTS `AiBeautifyPage` (
    `PlayListUuid_PageUuid` TEXT NOT NULL PRIMARY KEY,
    `PlayListUuid` TEXT NOT NULL,
    `PageUuid` TEXT NOT NULL,
    `Kind` INTEGER NOT NULL DEFAULT 0,
    `TaskId` TEXT,
    `BeautifyStatus` INTEGER NOT NULL,
    `CanRevertToOriginal` INTEGER NOT NULL DEFAULT 0,
    `PageImageMd5` TEXT,
    `AiNotifyState` INTEGER NOT NULL DEFAULT 0,
    `State` INTEGER NOT NULL DEFAULT 1,
    `CreatedTime` DATETIME DEFAULT CURRENT_TIMESTAMP,
    `UpdateTime` DATETIME DEFAULT CURRENT_TIMESTAMP
);

CREATE INDEX IF NOT EXISTS `IX_AiBeautifyPage_PlayListUuid` ON `AiBeautifyPage` (`PlayListUuid`)";

        public override void Upgrade(IDbConnection connection)
        {
            // The table comes first because CREATE INDEX fails on a table that does not exist yet.
            // Both statements are IF NOT EXISTS, so a rerun changes nothing.
            Execute(connection, CreateTableOnlySql);
            Execute(connection, CreateIndexSql);
        }
    }
}
