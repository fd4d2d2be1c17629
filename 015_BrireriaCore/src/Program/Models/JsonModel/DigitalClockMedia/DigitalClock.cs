using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.DigitalClockMedia
{
    /// <summary>
    /// 数字时钟组件元数据
    /// </summary>
    public class DigitalClock
    {
        /// <summary>
        /// 时区标识
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// 时区偏移，如 "GMT+08:00"
        /// </summary>
        public string Gmt { get; set; }

        public TextInfo TextAttributes { get; set; } = new TextInfo();
    }
}
