/*
 * Describes how text is shown: a switching type, a single-line flag, and optional page-switch,
 * scroll and offset attribute objects that stay null unless set.
 */
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 显示方式：静止、翻页或滚动及其属性
    /// </summary>
    public class DisplayStyle
    {
        public DisplayStyle()
        {
        }

        /// <summary>
        /// Lets callers fix single-line mode at creation; the other members keep their defaults.
        /// </summary>
        public DisplayStyle(bool isSingleLine)
        {
            SingleLine = isSingleLine;
        }

        public SwitchingType Type { get; set; }

        /// <summary>
        /// 单行文本
        /// </summary>
        public bool SingleLine { get; set; }

        public PageSwitchAttributes PageSwitchAttributes { get; set; }

        public ScrollAttributes ScrollAttributes { get; set; }

        public OffsetAttributes TextOffset { get; set; }
    }
}
