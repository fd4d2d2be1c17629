/*
 * Holds RSS widget settings: an update period, on/off switches for title, publish time, body and
 * body image, and a display style and text styles.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.RSS
{
    /// <summary>
    /// RSS 组件元数据
    /// </summary>
    public class RssMediaInfo
    {
        /// <summary>
        /// 更新周期（毫秒）
        /// </summary>
        public int UpdatePeriod { get; set; }

        public bool TitleEnable { get; set; }

        public bool PubTimeEnable { get; set; }

        public bool BodyEnable { get; set; }

        public bool BodyImageEnable { get; set; }

        /// <summary>
        /// Both style objects are created up front, so a new instance, or JSON that omits these
        /// keys, still has a style to edit.
        /// </summary>
        public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

        public RssTextAttributes TextAttributes { get; set; } = new RssTextAttributes();
    }
}
