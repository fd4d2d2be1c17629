using Config.Models;
using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 登录（password/puzzle）与用户信息（account/token）接口返回的用户资料
/// </summary>
public class UserInfo : ErrorResponse
{
    [JsonProperty("error")]
    public ErrorInfo Error { get; set; }

    [JsonProperty("errorCode")]
    public int ErrorCode { get; set; }

    /// <summary>
    /// 登录成功时下发的令牌
    /// </summary>
    [JsonProperty("token")]
    public UserTokenModel Token { get; set; }

    [JsonProperty("userId")]
    public string UserId { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("oid")]
    public string Oid { get; set; }

    [JsonProperty("username")]
    public string Username { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("mobile")]
    public string Mobile { get; set; }

    [JsonProperty("userType")]
    public string UserType { get; set; }

    [JsonProperty("wid")]
    public string Wid { get; set; }

    [JsonProperty("authList")]
    public List<string> AuthList { get; set; }

    /// <summary>
    /// 转成本地缓存的用户信息，节点取自当前选中的服务器节点
    /// </summary>
    public CloudUserInfo ToCloudUserInfo(ServerNode serverNode)
    {
        return new CloudUserInfo
        {
            UserToken = Token,
            NodeName = serverNode?.Key,
            NodeHost = serverNode?.Node,
            NodePlatformUrl = serverNode?.PlatformHost,
            UserId = UserId,
            Email = Email,
            Oid = Oid,
            Username = Username,
            Name = Name,
            Mobile = Mobile,
            UserType = UserType,
            Wid = Wid,
            AuthList = AuthList
        };
    }
}
