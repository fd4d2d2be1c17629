using System;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.OldVersionUpgrade
{
    /// <summary>
    /// 旧版本数据库迁移（首次初始化新库时由主窗口在后台调用）。
    /// </summary>
    // The legacy database source (its file and its schema) is not known to this code, so nothing
    // is migrated: DbUpgrade only logs that and returns, and the start goes on to the playlist
    // backfill and the main page. The three callbacks are what a migration would feed each old
    // widget and media item to.
    public class DataMigrationService : NormalSingleton<DataMigrationService>
    {
        /// <param name="checkIsNetworkPath">per old widget: false skips it (network-path media)</param>
        /// <param name="setMetadata">per old widget, with the old database version: fills its metadata</param>
        /// <param name="importMedia">per old media item (url, data source): imports it into the media library</param>
        public void DbUpgrade(Func<WidgetData, bool> checkIsNetworkPath, Action<WidgetData, string> setMetadata,
            Action<string, string> importMedia)
        {
            NLogHelper.LogWarn(LogModuleType.Upgrade, "旧库迁移：未知旧库数据源，未迁移任何数据");
        }
    }
}
