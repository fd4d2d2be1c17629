using System.Threading;
using System.Threading.Tasks;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace Brireria.Bll.TbPublicSdk
{
    /// <summary>
    /// TB锁功能服务接口。
    /// 业务层通过该接口统一调用 0x030D 开启/关闭和 0x030E 获取，不直接拼协议或直接操作 TCP 连接。
    /// </summary>
    public interface ITbPublicSdkService
    {
        /// <summary>
        /// 开启
        /// </summary>
        /// <param name="device">当前设备</param>
        /// <param name="config">开启配置</param>
        /// <param name="cancellationToken">取消标记</param>
        Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken = default);

        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="cancellationToken">取消标记</param>
        Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken = default);

        /// <summary>
        /// 设备开启详情
        /// </summary>
        /// <param name="cancellationToken">取消标记</param>
        Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken = default);
    }
}
