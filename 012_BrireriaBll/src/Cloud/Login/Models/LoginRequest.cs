using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 账号密码登录请求
/// </summary>
public class LoginRequest
{
    [JsonProperty("username")]
    public string Username { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }
}
