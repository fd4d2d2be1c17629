/*
 * Loads the time zone table on a thread-pool thread, so callers can await it without blocking the
 * UI thread.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;

namespace Brireria.Core.CommonConfig.Helper
{
    /// <summary>
    /// 统一时区（unifiedTimeZoneV1）表：支持统一时区的设备不分平台用同一张表
    /// </summary>
    public static class UnifiedTimeZoneHelper
    {
        /// <summary>
        /// 在后台线程取统一时区表
        /// </summary>
        public static Task<List<CustomeTimeZone>> GetTimeZoneListAsync()
        {
            return Task.Run(() => TimeZoneTool.GetTimeZoneList(string.Empty, true));
        }
    }
}
