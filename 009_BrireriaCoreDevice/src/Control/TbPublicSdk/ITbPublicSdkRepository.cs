/*
 * Gateway-level counterpart of ITbPublicSdkCore, with the same three operations and signatures
 * under Send-prefixed names. Each takes the target DeviceModel and a CancellationToken and returns
 * the config in a ResultData.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace Brireria.Core.Device.Control.TbPublicSdk
{
	/// <summary>
	/// 公版 SDK 反向服务器的网关请求
	/// </summary>
	public interface ITbPublicSdkRepository
	{
		Task<ResultData<TbPublicSdkConfig>> SendStartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken);

		Task<ResultData<TbPublicSdkConfig>> SendStopAsync(DeviceModel device, CancellationToken cancellationToken);

		Task<ResultData<TbPublicSdkConfig>> SendGetAsync(DeviceModel device, CancellationToken cancellationToken);
	}
}
