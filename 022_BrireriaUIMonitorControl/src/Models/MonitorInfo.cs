/*
 * Plain record for one monitoring line, and none of its properties raise change notifications.
 * Value and Unit are kept as separate strings.
 */
namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 一条设备监控信息：告警项、当前值与单位、状态；Index 为卡片中的序号（从 1 起）
    /// </summary>
    public class MonitorInfo
    {
        public int Index { get; set; }

        public WarnInfoEnum WarnInfoType { get; set; }

        public string Value { get; set; }

        public string Unit { get; set; }

        public StateEnum State { get; set; }
    }
}
