using Brireria.BLL.Cloud.Login.Models;

namespace Brireria.BLL.Cloud.Login.Services
{
    /// <summary>
    /// 云平台服务公共能力
    /// </summary>
    public interface ICloudService
    {
        /// <summary>
        /// 当前登录用户所在的服务器节点；未登录时为 null
        /// </summary>
        Task<ServerNode?> GetCurrentServerNodeAsync();
    }
}
