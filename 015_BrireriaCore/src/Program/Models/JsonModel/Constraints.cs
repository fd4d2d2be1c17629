namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 播放时间约束：时间段加 Quartz 风格的 cron
    /// </summary>
    public class Constraints
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 优先级，数值大者优先
        /// </summary>
        public int? Priority { get; set; }

        /// <summary>
        /// 开始时间，如 "1970-01-01T00:00:00Z+08:00"
        /// </summary>
        public string StartTime { get; set; }

        public string EndTime { get; set; }

        public List<string> Cron { get; set; }

        /// <summary>
        /// 全天播放；为 null 时不写入协议
        /// </summary>
        public bool? isAllDay { get; set; }

        /// <summary>
        /// 非永久（有日期范围）；未设置时为永久。下发前清为 null，不写入协议
        /// </summary>
        public bool? isNotForever { get; set; } = false;
    }
}
