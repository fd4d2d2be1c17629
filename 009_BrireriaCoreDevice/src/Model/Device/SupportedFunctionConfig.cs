/*
 * Parses the capability reply into one nested object per feature area. A JsonProperty attribute
 * pins each wire key, so C# names may differ from it; for example GPS reads gps. Callers walk
 * chains such as ConfigInfo.PlayManager.PlayLog. Because initializers create the sections, a chain
 * reaches its flag without null checks, except through Traffic and Volume. Flags typed bool? keep
 * a missing key as null instead of false, so callers can tell "not reported" from "reported
 * unsupported".
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备能力集（GET /terminal/core/v1/support/function/config）。缺省的能力读作不支持：
	/// 缺省的能力段为全不支持的空段；只有交通（有此段即 JT 设备）与音量（缺省时 HDMI 音量可调）缺省时为 null。
	/// </summary>
	public class SupportedFunctionConfig
	{
		/// <summary>
		/// Pre-built, so a reply without configInfo still yields a default tree rather than null.
		/// </summary>
		[JsonProperty("configInfo")]
		public FunctionConfigInfo ConfigInfo { get; set; } = new FunctionConfigInfo();

		/// <summary>
		/// Top-level flags come first, then one member per nested section. A missing plain-bool key
		/// reads false.
		/// </summary>
		public class FunctionConfigInfo
		{
			[JsonProperty("isSupportWebsocket")] public bool IsSupportWebsocket { get; set; }
			[JsonProperty("isSupportAspectRatioLockCapability")] public bool IsSupportAspectRatioLockCapability { get; set; }
			/// <summary>
			/// Separate from CscParameters.ColorTemperature. The two keys are parsed independently
			/// and may disagree.
			/// </summary>
			[JsonProperty("colorTemperature")] public bool ColorTemperature { get; set; }
			[JsonProperty("voice")] public bool Voice { get; set; }
			[JsonProperty("screenPower")] public bool ScreenPower { get; set; }
			[JsonProperty("selfCheck")] public bool SelfCheck { get; set; }
			[JsonProperty("syncPlay")] public bool SyncPlay { get; set; }
			[JsonProperty("tbPublicSdk")] public bool TbPublicSdk { get; set; }
			[JsonProperty("upgProgressForOffline")] public bool UpgProgressForOffline { get; set; }
			/// <summary>
			/// Each initializer survives a missing key. Under Newtonsoft's default null handling,
			/// though, a key sent as explicit null overwrites the object with null.
			/// </summary>
			[JsonProperty("brightConfig")] public BrightConfigInfo BrightConfig { get; set; } = new BrightConfigInfo();
			[JsonProperty("cscParameters")] public CscParametersInfo CscParameters { get; set; } = new CscParametersInfo();
			[JsonProperty("devService")] public DevServiceInfo DevService { get; set; } = new DevServiceInfo();
			[JsonProperty("deviceInfo")] public DeviceInfoConfig DeviceInfo { get; set; } = new DeviceInfoConfig();
			[JsonProperty("monitoring")] public MonitoringInfo Monitoring { get; set; } = new MonitoringInfo();
			[JsonProperty("network")] public NetworkInfo Network { get; set; } = new NetworkInfo();
			[JsonProperty("playManager")] public PlayManagerInfo PlayManager { get; set; } = new PlayManagerInfo();
			/// <summary>
			/// Reuses SupportItem, so this flag is read as PlayServiceEnable.IsSupport. Screenshots
			/// and VideoSource.InputSource share the same shape.
			/// </summary>
			[JsonProperty("playServiceEnable")] public SupportItem PlayServiceEnable { get; set; } = new SupportItem();
			[JsonProperty("powerManager")] public PowerManagerInfo PowerManager { get; set; } = new PowerManagerInfo();
			[JsonProperty("radioFrequencyManage")] public RadioFrequencyManageInfo RadioFrequencyManage { get; set; } = new RadioFrequencyManageInfo();
			[JsonProperty("resolution")] public ResolutionInfo Resolution { get; set; } = new ResolutionInfo();
			[JsonProperty("screenConfig")] public ScreenConfigInfo ScreenConfig { get; set; } = new ScreenConfigInfo();
			[JsonProperty("screenshots")] public SupportItem Screenshots { get; set; } = new SupportItem();
			[JsonProperty("sensorBoard")] public SensorBoardInfo SensorBoard { get; set; } = new SensorBoardInfo();
			[JsonProperty("timeControl")] public TimeControlInfo TimeControl { get; set; } = new TimeControlInfo();
			/// <summary>
			/// 交通能力，交通（JT）设备才有
			/// </summary>
			[JsonProperty("traffic")] public TrafficInfo Traffic { get; set; }
			[JsonProperty("videoSource")] public VideoSourceInfo VideoSource { get; set; } = new VideoSourceInfo();
			/// <summary>
			/// Has no initializer. Without a volume key this stays null, so reading
			/// HDMISourceVolumeSupportAdjustment needs a null check first.
			/// </summary>
			[JsonProperty("volume")] public VolumeInfo Volume { get; set; }
			[JsonProperty("zipRunningLog")] public ZipRunningLogInfo ZipRunningLog { get; set; } = new ZipRunningLogInfo();
		}

		/// <summary>
		/// Generic single-flag section. An absent isSupport reads false, like every other plain
		/// bool.
		/// </summary>
		public class SupportItem
		{
			[JsonProperty("isSupport")] public bool IsSupport { get; set; }
		}

		public class BrightConfigInfo
		{
			[JsonProperty("supportPeriod")] public bool SupportPeriod { get; set; }
		}

		public class CscParametersInfo
		{
			[JsonProperty("colorTemperature")] public bool ColorTemperature { get; set; }
		}

		public class DevServiceInfo
		{
			/// <summary>
			/// SSH, system SSH and real-time log support are independent flags within one section.
			/// </summary>
			[JsonProperty("isSSH")] public bool IsSSH { get; set; }
			[JsonProperty("isSSH_SYS")] public bool IsSSH_SYS { get; set; }
			[JsonProperty("isRealTimeLog")] public bool IsRealTimeLog { get; set; }
		}

		public class DeviceInfoConfig
		{
			/// <summary>
			/// Nullable, so an absent displaySenderFpgaVer stays null rather than collapsing to
			/// false.
			/// </summary>
			[JsonProperty("displaySenderFpgaVer")] public bool? DisplaySenderFpgaVer { get; set; }
		}

		public class MonitoringInfo
		{
			[JsonProperty("historyRecord")] public bool HistoryRecord { get; set; }
			[JsonProperty("noLedOut")] public bool NoLedOut { get; set; }
		}

		public class NetworkInfo
		{
			/// <summary>
			/// Wi-Fi and mobile network flags; each absent key reads false.
			/// </summary>
			[JsonProperty("apPower")] public bool ApPower { get; set; }
			[JsonProperty("isSupportChannelList")] public bool IsSupportChannelList { get; set; }
			[JsonProperty("isSupportDetection")] public bool IsSupportDetection { get; set; }
			[JsonProperty("mobile")] public bool Mobile { get; set; }
			[JsonProperty("wiFiApSwitch")] public bool WiFiApSwitch { get; set; }
		}

		public class PlayManagerInfo
		{
			[JsonProperty("aiWaterMark")] public bool AiWaterMark { get; set; }
			[JsonProperty("isSupportPageDuration")] public bool IsSupportPageDuration { get; set; }
			/// <summary>
			/// playerVersion is a capability flag here, a bool, not a version string.
			/// </summary>
			[JsonProperty("playerVersion")] public bool PlayerVersion { get; set; }
			[JsonProperty("playing")] public bool Playing { get; set; }
			[JsonProperty("programImport")] public bool ProgramImport { get; set; }
			[JsonProperty("videoSplit")] public bool VideoSplit { get; set; }
			[JsonProperty("playLog")] public bool PlayLog { get; set; }
			[JsonProperty("downLoadProgramProtocol")] public bool DownLoadProgramProtocol { get; set; }
			[JsonProperty("programCompressPartialUpdate")] public bool ProgramCompressPartialUpdate { get; set; }
			[JsonProperty("singleLinePageSwitch")] public bool SingleLinePageSwitch { get; set; }
			[JsonProperty("getProgramCount")] public bool GetProgramCount { get; set; }
		}

		public class PowerManagerInfo
		{
			[JsonProperty("functionPowerManager")] public bool FunctionPowerManager { get; set; }
			[JsonProperty("functionPower")] public bool FunctionPower { get; set; }
			[JsonProperty("functionPowerConfig")] public bool FunctionPowerConfig { get; set; }
		}

		public class RadioFrequencyManageInfo
		{
			[JsonProperty("isSupport")] public bool IsSupport { get; set; }
			[JsonProperty("isSupportLoraInfo")] public bool IsSupportLoraInfo { get; set; }
			[JsonProperty("isSupportProduct")] public bool IsSupportProduct { get; set; }
		}

		public class ResolutionInfo
		{
			[JsonProperty("autoScreenMatchingResolution")] public bool AutoScreenMatchingResolution { get; set; }
			[JsonProperty("customVideoSourceModeSwitching")] public bool CustomVideoSourceModeSwitching { get; set; }
			[JsonProperty("realScreenResolution")] public bool RealScreenResolution { get; set; }
		}

		public class ScreenConfigInfo
		{
			/// <summary>
			/// This isSupport sits beside the screen options. Nothing here forces the other flags
			/// to false when it is false.
			/// </summary>
			[JsonProperty("isSupport")] public bool IsSupport { get; set; }
			[JsonProperty("autoSplice")] public bool AutoSplice { get; set; }
			[JsonProperty("isSupportAutoDiscount")] public bool IsSupportAutoDiscount { get; set; }
			[JsonProperty("longScreen")] public bool LongScreen { get; set; }
			[JsonProperty("portInfoConfiguration")] public bool PortInfoConfiguration { get; set; }
			[JsonProperty("redundancy")] public bool Redundancy { get; set; }
		}

		public class SensorBoardInfo
		{
			/// <summary>
			/// Nullable, so null means the device did not report this key at all.
			/// </summary>
			[JsonProperty("isSupportConfig485Occupied")] public bool? IsSupportConfig485Occupied { get; set; }
			[JsonProperty("isSupportProduct")] public bool IsSupportProduct { get; set; }
		}

		public class TimeControlInfo
		{
			[JsonProperty("gps")] public bool GPS { get; set; }
			[JsonProperty("unifiedTimeZoneV1")] public bool UnifiedTimeZoneV1 { get; set; }
		}

		public class TrafficInfo
		{
			/// <summary>
			/// The property name keeps the underscore of the key monitoring_Control. The section
			/// exists only when Traffic is non-null.
			/// </summary>
			[JsonProperty("monitoring_Control")] public bool Monitoring_Control { get; set; }
		}

		public class VideoSourceInfo
		{
			[JsonProperty("isSupport")] public bool IsSupport { get; set; }
			[JsonProperty("videoVersion2")] public bool VideoVersion2 { get; set; }
			/// <summary>
			/// Pre-created like the top-level sections, so VideoSource.InputSource.IsSupport reads
			/// false when inputSource is absent.
			/// </summary>
			[JsonProperty("inputSource")] public SupportItem InputSource { get; set; } = new SupportItem();
		}

		public class VolumeInfo
		{
			[JsonProperty("hdmiSourceVolumeSupportAdjustment")] public bool HDMISourceVolumeSupportAdjustment { get; set; }
		}

		public class ZipRunningLogInfo
		{
			/// <summary>
			/// Lower-case name with a nullable type; a missing sysLog reads null, distinct from
			/// false.
			/// </summary>
			[JsonProperty("sysLog")] public bool? sysLog { get; set; }
		}
	}
}
