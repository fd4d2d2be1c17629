/*
 * Holds everything known about one device and is shared as a live object by DeviceManager and the
 * repositories. Discovery and local settings fill the plain properties, while Version and SFConfig
 * arrive later and gate both IsSupport and the capability checks. Each capability method walks
 * SFConfig with null-conditional access and compares with true, so a missing section at any level,
 * or a model that has not logged in, reads as unsupported instead of throwing. Width, Height and
 * BaseUrl are computed and marked JsonIgnore, so they are not serialized and play no part in
 * DeviceManager's snapshot comparison.
 */
using brireria.Core.Device.Model.Auth;
using Newtonsoft.Json;

namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 一台设备：发现信息、本地保存的信息与登录后得到的版本和能力集。
	/// 网关地址为 http://{IpAddress}:{TerminalEntrancePortHttps}。
	/// </summary>
	public class DeviceModel
	{
		public string Sn { get; set; }

		public string AliasName { get; set; }

		public string ProductName { get; set; }

		public string Platform { get; set; }

		/// <summary>
		/// Also the value DeviceManager compares in its IP-conflict checks.
		/// </summary>
		public string IpAddress { get; set; }

		public string Key { get; set; }

		/// <summary>
		/// 登录后网关返回的 token，请求时放在 token 头
		/// </summary>
		public string Token { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// 登录用户名
		/// </summary>
		public string user { get; set; }

		public bool IsLogin { get; set; }

		public int FtpPort { get; set; }

		public int TcpPort { get; set; }

		public int SyssetFtpPort { get; set; }

		public int SyssetTcpPort { get; set; }

		public int TerminalEntrancePortHttps { get; set; }

		public int TerminalEntrancePortWebSocket { get; set; }

		public int ModelId { get; set; }

		public bool Privacy { get; set; }

		/// <summary>
		/// 用户设置的屏幕宽高
		/// </summary>
		public int ScreenWidth { get; set; }

		public int ScreenHeight { get; set; }

		/// <summary>
		/// 设备当前分辨率
		/// </summary>
		public int DisplayWidth { get; set; }

		public int DisplayHeight { get; set; }

		public int MaxWidth { get; set; }

		/// <summary>
		/// 节目使用的宽高：设置过屏幕宽高时取之，否则取当前分辨率
		/// </summary>
		[JsonIgnore]
		public int Width => ScreenWidth > 0 ? ScreenWidth : DisplayWidth;

		/// <summary>
		/// Same rule as Width; for example, ScreenHeight 0 with DisplayHeight 1080 gives 1080.
		/// </summary>
		[JsonIgnore]
		public int Height => ScreenHeight > 0 ? ScreenHeight : DisplayHeight;

		/// <summary>
		/// New models start in the root group.
		/// </summary>
		public string DeviceGroupId { get; set; } = "Root";

		public int OrderIndex { get; set; }

		public bool IsAppointIp { get; set; }

		public bool AutoLogin { get; set; }

		public DeviceType DeviceType { get; set; }

		public DeviceStatus Status { get; set; }

		public List<IpBean> IpBeans { get; set; }

		public DateTime TimeOfDiscovery { get; set; }

		public bool IsIpValid { get; set; }

		/// <summary>
		/// 固件版本信息（登录后获取）
		/// </summary>
		public FirmwareVersionInfo Version { get; set; }

		/// <summary>
		/// 能力集（登录后获取）
		/// </summary>
		public SupportedFunctionConfig SFConfig { get; set; }

		/// <summary>
		/// 网关根地址
		/// </summary>
		[JsonIgnore]
		public string BaseUrl => $"http://{IpAddress}:{TerminalEntrancePortHttps}";

		/// <summary>
		/// 设备上的文件路径对应的网关地址
		/// </summary>
		public string GetImageUrl(string url)
		{
			// url is appended as it is, so it should begin with a slash; for example, "/img/a.png"
			// becomes BaseUrl followed by "/img/a.png".
			return BaseUrl + url;
		}

		/// <summary>
		/// 固件给出了版本与能力集，本软件可以操作
		/// </summary>
		public bool IsSupport() => Version != null && SFConfig != null;

		/// <summary>
		/// 交通（JT）设备：能力集中带交通能力
		/// </summary>
		public bool IsJtDevice() => SFConfig?.ConfigInfo?.Traffic != null;

		/// <summary>
		/// Protocol debugging is tied to being a JT device, not to a capability flag of its own.
		/// </summary>
		public bool GetIsSupportProtocolDebugging() => IsJtDevice();

		public bool GetIsSupportMonitoringControl() => SFConfig?.ConfigInfo?.Traffic?.Monitoring_Control == true;

		public bool GetIsSupportProgramCompressPartialUpdate() => SFConfig?.ConfigInfo?.PlayManager?.ProgramCompressPartialUpdate == true;

		public bool GetIsSupportDownLoadProgramProtocol() => SFConfig?.ConfigInfo?.PlayManager?.DownLoadProgramProtocol == true;

		public bool GetIsSupportPlayLog() => SFConfig?.ConfigInfo?.PlayManager?.PlayLog == true;

		/// <summary>
		/// 4G log support follows the mobile network capability.
		/// </summary>
		public bool GetIsSupportFourGLog() => SFConfig?.ConfigInfo?.Network?.Mobile == true;

		public bool GetIsSupportRealTimeLog() => SFConfig?.ConfigInfo?.DevService?.IsRealTimeLog == true;

		public bool IsRealScreenResolutionSupport() => SFConfig?.ConfigInfo?.Resolution?.RealScreenResolution == true;

		public bool IsSupportPageDuration() => SFConfig?.ConfigInfo?.PlayManager?.IsSupportPageDuration == true;

		public bool IsSupportSingleLinePageSwitch() => SFConfig?.ConfigInfo?.PlayManager?.SingleLinePageSwitch == true;

		public bool IsHDMIInSupport() => SFConfig?.ConfigInfo?.VideoSource?.InputSource?.IsSupport == true;

		public bool IsEnvironmentMediaSupport() => SFConfig?.ConfigInfo?.SensorBoard?.IsSupportProduct == true;
	}
}
