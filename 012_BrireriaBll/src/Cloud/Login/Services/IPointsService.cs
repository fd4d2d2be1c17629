/*
 * Declares the points balance query on top of the shared server node lookup.
 */
namespace Brireria.BLL.Cloud.Login.Services
{
    /// <summary>
    /// 积分服务
    /// </summary>
    public interface IPointsService : ICloudService
    {
        Task<int?> GetBalanceAsync(string? timezone = null);
    }
}
