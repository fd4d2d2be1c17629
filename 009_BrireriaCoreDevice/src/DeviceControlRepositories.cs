/*
 * Groups the repositories of one device behind an object that holds its DeviceModel. Every
 * property except TbPublicSdkCore builds a new repository around that same model on each read, so
 * two reads give two instances, and anything a repository keeps is not shared between them. The JT
 * and publish properties choose their implementation from the model's capability set at the moment
 * of the read, so their result can change if SFConfig is replaced later. Callers that need one
 * instance throughout should keep the returned object.
 */
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Control.DisplayControl;
using brireria.Core.Device.Control.DisplayEcho;
using brireria.Core.Device.Control.Play;
using brireria.Core.Device.Control.Publish;
using brireria.Core.Device.Control.ScreenStatus;
using brireria.Core.Device.Control.Tools;
using brireria.Core.Device.Control.VideoSource;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Control.JTTraffic;
using Brireria.Core.Device.Control.Publish;
using Brireria.Core.Device.Control.ScreenConfig;
using Brireria.Core.Device.Control.ServerConfig;
using Brireria.Core.Device.Control.TbPublicSdk;
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.Core.Device.Log;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Core.Device.Program;

namespace brireria.Core.Device
{
	/// <summary>
	/// 一台设备的各项控制仓储
	/// </summary>
	public class DeviceControlRepositories
	{
		public DeviceControlRepositories(DeviceModel deviceModel)
		{
			// Stores the reference, not a copy, so repositories created later see later changes to
			// the model.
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
		/// 交通（JT）设备走 JT 节目发布，其他设备走局域网节目发布
		/// </summary>
		public IPublishRepository PublishRepository => DeviceModel.IsJtDevice() ? new JtPublishRepository(DeviceModel) : new PublishRepository(DeviceModel);

		public IScreenStatusRepository ScreenStatusRepository => new ScreenStatusRepository(DeviceModel);

		public DisplayControlRepository DisplayControlRepository => new DisplayControlRepository(DeviceModel);

		public IPlayRepository PlayRepository => new PlayRepository(DeviceModel);

		public IServerConfigRepository ServerConfigRepository => new ServerConfigRepository(DeviceModel);

		public IDisplayEchoRepository DisplayEchoRepository => new DisplayEchoRepository(DeviceModel);

		public IVideoSourceRepository VideoSourceRepository => new VideoSourceRepository(DeviceModel);

		public IDeviceProgramRepository DeviceProgramRepository => new DeviceProgramRepository(DeviceModel);

		public IScreenControlRepository ScreenControlRepository => new ScreenControlRepository(DeviceModel);

		public IToolsRepository ToolsRepository => new ToolsRepository(DeviceModel);

		public IOtaUpgradeRespository OtaUpgradeRespository => new OtaUpgradeRespository(DeviceModel);

		/// <summary>
		/// Unlike the others, this does not use DeviceModel; it comes from a factory that takes no
		/// arguments.
		/// </summary>
		public ITbPublicSdkCore TbPublicSdkCore => TbPublicSdkCoreFactory.Create();
	}
}
