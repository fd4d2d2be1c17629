namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// 节点列表：中国区与海外区两组地址
/// </summary>
public class CalranoNodeConfig
{
    public List<ServerNode> ZhAddress { get; set; } = new();

    public List<ServerNode> EnAddress { get; set; } = new();
}
