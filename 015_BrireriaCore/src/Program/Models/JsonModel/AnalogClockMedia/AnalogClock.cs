/*
 * Metadata for an analog clock widget: time zone strings, two text blocks for custom text and the
 * date, and image references for the dial and three hands. Each nested object starts as a new
 * instance, so none is null unless the JSON sets it to null. BackgroundImgPath is static and is
 * worked out on each read, so Newtonsoft.Json does not serialize it.
 */
using Config;

namespace Brireria.Core.Program.Models.JsonModel.AnalogClockMedia
{
    /// <summary>
    /// 指针时钟组件元数据
    /// </summary>
    public class AnalogClock
    {
        /// <summary>
        /// 表盘与指针图片所在目录
        /// </summary>
        public static string BackgroundImgPath => CommonFolderHelper.GetStartupPath("AnalogClock", "Images");

        /// <summary>
        /// 时区标识
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// 时区偏移，如 "GMT+08:00"
        /// </summary>
        public string Gmt { get; set; }

        public ClockText Text { get; set; } = new ClockText();

        public ClockText Date { get; set; } = new ClockText();

        public ClockDrawable Background { get; set; } = new ClockDrawable();

        public ClockDrawable HourHand { get; set; } = new ClockDrawable();

        public ClockDrawable MinuteHand { get; set; } = new ClockDrawable();

        public ClockDrawable SecondHand { get; set; } = new ClockDrawable();
    }
}
