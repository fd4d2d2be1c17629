using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 节目 AI 水印配置（planlist 的 aiWaterMark）
    /// </summary>
    public class AiWaterMarkConfig
    {
        /// <summary>
        /// 水印位置（CommonAppConfig.AiWatermarkPosition）
        /// </summary>
        [JsonProperty("position")]
        public int Position { get; set; }

        /// <summary>
        /// 设备端是否绘制水印
        /// </summary>
        [JsonProperty("visible")]
        public bool Visible { get; set; }
    }
}
