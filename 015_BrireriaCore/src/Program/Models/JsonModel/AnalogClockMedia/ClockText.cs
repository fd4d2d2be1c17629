/*
 * Wraps one TextInfo, which is created up front so a new ClockText never has null attributes.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.AnalogClockMedia
{
    /// <summary>
    /// 表盘上的一段文字（自定义文字或日期）
    /// </summary>
    public class ClockText
    {
        public TextInfo TextAttributes { get; set; } = new TextInfo();
    }
}
