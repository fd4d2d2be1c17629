/*
 * Holds the properties of one tracking event. Newtonsoft.Json writes each Values entry as its own
 * field at the same level as DistinctId.
 */
using Newtonsoft.Json;

namespace Brireria.Base.TrackingPoint.Models
{
    /// <summary>
    /// 埋点事件属性。Values 中的项与类型化属性一起序列化为同一层 JSON。
    /// </summary>
    public class BaseTrackingProperties
    {
        /// <summary>用户标识；为空时取当前用户的 DistinctId</summary>
        public string DistinctId { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
    }
}
