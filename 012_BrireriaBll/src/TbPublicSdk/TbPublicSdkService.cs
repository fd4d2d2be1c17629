using brireria.Core.Device;
using Brireria.Core.Device.Control.TbPublicSdk;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Bll.TbPublicSdk;

/// <summary>
/// SDK服务
/// </summary>
public sealed class TbPublicSdkService : ITbPublicSdkService
{
    /// <summary>
    /// All three operations pass straight to this core; this class adds no checks, retries or
    /// state.
    /// </summary>
    private readonly ITbPublicSdkCore _core;
    /// <summary>
    /// SDK服务构造函数
    /// </summary>
    /// <param name="core"></param>
    public TbPublicSdkService(ITbPublicSdkCore core)
    {
        _core = core;
    }

    /// <summary>
    /// 启动SDK
    /// </summary>
    /// <param name="device"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken = default)
    {
        // The device and cancellation token are forwarded unchanged; the result comes from the
        // core.
        return _core.StartAsync(device, config, cancellationToken);
    }
    /// <summary>
    /// 停止SDK
    /// </summary>
    /// <param name="device"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken = default)
    {
        return _core.StopAsync(device, cancellationToken);
    }
    /// <summary>
    /// 拿SDK配置
    /// </summary>
    /// <param name="device"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken = default)
    {
        return _core.GetAsync(device, cancellationToken);
    }
}

/// <summary>
/// SDK服务工厂
/// </summary>
public static class TbPublicSdkServiceFactory
{
    /// <summary>
    /// 创建SDK服务
    /// </summary>
    /// <param name="device"></param>
    /// <returns></returns>
    public static ITbPublicSdkService Create(DeviceModel device)
    {
        // A new repository set is built on every call. The returned service is bound to this
        // device's core, yet each operation still takes a device argument.
        DeviceControlRepositories repos = new DeviceControlRepositories(device);
        return new TbPublicSdkService(repos.TbPublicSdkCore);
    }
}
