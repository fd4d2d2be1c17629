using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel.HtmlMedia
{
    /// <summary>
    /// 网页组件元数据
    /// </summary>
    public class HtmlMediaInfo
    {
        /// <summary>
        /// 刷新周期（毫秒）
        /// </summary>
        [JsonProperty("refreshPeriod")]
        public long RefreshPeriod { get; set; }
    }
}
