using Brireria.BLL.Cloud.Login.Models;
using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// aigc/resize 提交返回的历史记录（id 即任务 id）
    /// </summary>
    public sealed class AigcHistoryRecordDto : ErrorResponse
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("errorMsg")]
        public string ErrorMsg { get; set; }
    }
}
