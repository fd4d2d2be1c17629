/*
 * Asynchronous, cancellable start, stop and read of a device's reverse server, each yielding the
 * resulting TbPublicSdkConfig. Only StartAsync takes a config; stop and get act on the device
 * alone.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace Brireria.Core.Device.Control.TbPublicSdk
{
	/// <summary>
	/// 公版 SDK 反向服务器：启动、停止、读取
	/// </summary>
	public interface ITbPublicSdkCore
	{
		Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken);

		Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken);

		Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken);
	}
}
