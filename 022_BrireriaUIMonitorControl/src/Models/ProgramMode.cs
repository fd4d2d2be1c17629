/*
 * Describes one program on a device as plain settable data, used to match play events and abnormal
 * reports to the right program card.
 */
namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 设备上的一个节目（异常卡片据此匹配播放事件与异常上报）；Duration 为毫秒
    /// </summary>
    public class ProgramMode
    {
        public string Id { get; set; }

        public string identifier { get; set; }

        public string ProgramName { get; set; }

        /// <summary>
        /// For example, 90000 means a 90-second program.
        /// </summary>
        public long Duration { get; set; }

        public bool IsSchedule { get; set; }

        public bool IsSelected { get; set; }

        public bool IsPlaying { get; set; }

        public int StatusCode { get; set; }
    }
}
