/*
 * Groups a device's current monitoring entries under its serial number and name. The entry
 * collection is created once, cannot be replaced, and notifies the UI when entries are added or
 * removed.
 */
using System.Collections.ObjectModel;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 一台设备当前未恢复的监控信息，每个告警项最多一条
    /// </summary>
    public class MonitorDeviceInfo
    {
        public string Sn { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// 最近一次收到监控上报的时间
        /// </summary>
        public DateTime CurrentDateTime { get; set; }

        public ObservableCollection<MonitorInfo> MonitorInfos { get; } = new ObservableCollection<MonitorInfo>();
    }
}
