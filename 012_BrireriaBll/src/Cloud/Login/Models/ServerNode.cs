namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 云平台服务器节点（区域 key、网关域名、门户平台地址）
/// </summary>
public class ServerNode
{
    /// <summary>
    /// 节点 key（如 cn），即用户信息中的 NodeName
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// 节点网关域名（请求头 Domain）
    /// </summary>
    public string Node { get; set; }

    /// <summary>
    /// 门户平台地址，请求走 {PlatformHost}/apis
    /// </summary>
    public string PlatformHost { get; set; }
}
