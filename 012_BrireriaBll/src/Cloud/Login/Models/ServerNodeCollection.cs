namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 节点列表文件（CommonRequestUrl.ServerNodesUrl）的内容，也按原样缓存到 CloudServerNode[Test].cfg
/// </summary>
public class ServerNodeCollection
{
    public CalranoNodeConfig CalranoConfig { get; set; } = new();
}
