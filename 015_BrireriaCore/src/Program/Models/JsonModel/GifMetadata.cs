/*
 * [JsonExtensionData] collects every JSON property that has no matching member into Fields and
 * writes them back out on serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 动图（GIF）组件元数据。程序不读写其中字段，全部原样保留，GetMetadata 转换后再保存不丢内容
    /// </summary>
    public class GifMetadata
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
