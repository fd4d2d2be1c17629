using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// AIGC 排队查询（aigc/queue-status）返回
/// </summary>
public class QueryWaitAigcStatusResponse : ErrorResponse
{
    /// <summary>
    /// 当前用户是否有排队中的任务
    /// </summary>
    [JsonProperty("hasQueuedTask")]
    public bool HasQueuedTask { get; set; }
}
