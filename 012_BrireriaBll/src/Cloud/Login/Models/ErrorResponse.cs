using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 云平台业务错误（成功时 code 为 "0"；406 时为业务码，如 1001005 无 AI 生图权限）
/// </summary>
public class ErrorResponse
{
    [JsonProperty("code")]
    public string CloudErrorCode { get; set; }

    [JsonProperty("message")]
    public string CloudErrorMsg { get; set; }
}
