/*
 * Timer widget metadata with a single text style and a fixed tree icon.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.TimerMedia
{
    /// <summary>
    /// 计时（正计时/倒计时）组件元数据
    /// </summary>
    public class TimerMedia
    {
        public TextInfo TextInfo { get; set; } = new TextInfo();

        /// <summary>
        /// 节目树中的缩略图标
        /// </summary>
        public string GetShowPic()
        {
            // A WPF pack URI into a resource assembly; every instance returns the same icon.
            return "pack://application:,,,/UI.Resource;component/Image/Common/Widget_Countdown.png";
        }
    }
}
