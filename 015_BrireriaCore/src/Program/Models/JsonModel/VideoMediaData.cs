/*
 * Only Volume is a typed property, and it is 100 when the JSON omits it. Every other key goes into
 * Fields via JsonExtensionData and is written back unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 视频组件元数据。程序只读写音量，其余字段原样保留
    /// </summary>
    public class VideoMediaData
    {
        /// <summary>
        /// 音量（0–100）
        /// </summary>
        public int Volume { get; set; } = 100;

        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
