using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Control.Publish;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Control.JTTraffic;
using Brireria.Core.Device.Control.Publish;
using Brireria.Core.Device.Control.TbPublicSdk;
using Brireria.Core.Device.Log;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace brireria.Core.Device
{
	/// <summary>
	/// 一台设备的各项控制仓储
	/// </summary>
	public class DeviceControlRepositories
	{
		public DeviceControlRepositories(DeviceModel deviceModel)
		{
			DeviceModel = deviceModel;
		}

		public DeviceModel DeviceModel { get; }

		public IAuthRepository AuthRepository => new GatewayAuthRespository(DeviceModel);

		public LogRepository LogRepository => new LogRepository(DeviceModel);

		/// <summary>
		/// 交通（JT）设备才有
		/// </summary>
		public IJTRepository JTRepository => DeviceModel.IsJtDevice() ? new JTRepository(DeviceModel) : null;

		/// <summary>
		/// 交通（JT）设备走 JT 节目发布
		/// </summary>
		public IPublishRepository PublishRepository => DeviceModel.IsJtDevice() ? new JtPublishRepository(DeviceModel) : null;

		public ITbPublicSdkCore TbPublicSdkCore => TbPublicSdkCoreFactory.Create();
	}
}
