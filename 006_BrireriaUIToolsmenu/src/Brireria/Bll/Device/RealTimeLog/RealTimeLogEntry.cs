/*
 * Data for one real-time log line; RealTimeLogService fills one per received line, and Message
 * starts empty rather than null.
 */
namespace Brireria.Bll.Device.RealTimeLog
{
    /// <summary>
    /// 一条实时日志：收到时间、类型与已解析的文本
    /// </summary>
    public class RealTimeLogEntry
    {
        public DateTime Timestamp { get; set; }

        public LogType Type { get; set; }

        public string Message { get; set; } = string.Empty;
    }
}
