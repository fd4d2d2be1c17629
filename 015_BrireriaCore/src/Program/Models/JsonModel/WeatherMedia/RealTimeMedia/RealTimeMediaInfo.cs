using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia
{
    /// <summary>
    /// 实时媒体（温湿度等）组件元数据
    /// </summary>
    public class RealTimeMediaInfo
    {
        /// <summary>
        /// 所在窗口高度（像素），供 CalcRTVisible 使用
        /// </summary>
        [JsonIgnore]
        public int _height;

        public TextInfo TextInfo { get; set; } = new TextInfo();

        /// <summary>
        /// JT 屏：数值文字
        /// </summary>
        public TextInfo ValueTextInfo { get; set; } = new TextInfo();

        /// <summary>
        /// JT 屏：单位文字
        /// </summary>
        public TextInfo UnitTextInfo { get; set; } = new TextInfo();

        public DisplayStyle DisplayStyle { get; set; }

        /// <summary>
        /// 窗口高度能否容下一行文字
        /// </summary>
        public bool RTVisible { get; set; } = true;

        /// <summary>
        /// 按窗口高度与字号刷新 RTVisible
        /// </summary>
        public void CalcRTVisible()
        {
            RTVisible = _height >= (TextInfo?.Font?.Size ?? 0);
        }
    }
}
