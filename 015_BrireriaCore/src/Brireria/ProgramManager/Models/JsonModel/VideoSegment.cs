using Newtonsoft.Json;

namespace Brireria.ProgramManager.Models.JsonModel
{
    /// <summary>
    /// 视频切割区域片段信息。
    /// 用于描述 CanvasUav 内部一块裁剪/可视范围。
    /// </summary>
    public class VideoSegment
    {
        /// <summary>
        /// 片段序号(从 0 或 1 开始,取决于生成端约定)。
        /// </summary>
        [JsonProperty("index")]
        public int Index { get; set; }

        /// <summary>
        /// 左邻 X 坐标(像素,相对于 UavMap 原点)。
        /// </summary>
        [JsonProperty("x")]
        public int X { get; set; }

        /// <summary>
        /// 上邻 Y 坐标(像素,相对于 UavMap 原点)。
        /// </summary>
        [JsonProperty("y")]
        public int Y { get; set; }

        /// <summary>
        /// 宽度(像素)。
        /// </summary>
        [JsonProperty("width")]
        public int Width { get; set; }

        /// <summary>
        /// 高度(像素)。
        /// </summary>
        [JsonProperty("height")]
        public int Height { get; set; }

        /// <summary>
        /// 片段名称(可选,用于日志/调试展示)。
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
    }
}
