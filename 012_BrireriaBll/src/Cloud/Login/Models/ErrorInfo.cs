/*
 * Carries a cloud error's code and message, mapped from lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 云平台返回体中的 error 对象
/// </summary>
public class ErrorInfo
{
    /// <summary>
    /// A missing "code" key leaves Code at 0.
    /// </summary>
    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }
}
