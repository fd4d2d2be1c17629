/*
 * Network settings client built on BaseRepository. Every method except GetWifiListSync sends one
 * request to a fixed gateway path and hands the typed ResultData to onResult. Settings are read
 * and written with GET and PUT. Wi-Fi connect, disconnect and forget are POST actions with small
 * anonymous bodies. GPS and the AP channel list are read-only, and the Wi-Fi mode path is
 * write-only here.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;

namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备网络设置：有线、Wi-Fi、AP 热点、GPS、网络检测
	/// </summary>
	public class NetWorkRepository : BaseRepository
	{
		private const string EthernetPath = "/terminal/core/v1/network/ethernet";
		private const string WifiEnabledPath = "/terminal/core/v1/network/wifi/enabled";
		private const string WifiListPath = "/terminal/core/v1/network/wifi/list";
		private const string WifiConnectPath = "/terminal/core/v1/network/wifi/connect";
		private const string WifiDisconnectPath = "/terminal/core/v1/network/wifi/disconnect";
		private const string WifiForgetPath = "/terminal/core/v1/network/wifi/forget";
		private const string WifiApStationPath = "/terminal/core/v1/network/wifi/mode";
		private const string ApAccountPath = "/terminal/core/v1/network/ap/account";
		private const string ApStatePath = "/terminal/core/v1/network/ap/state";
		private const string ApWallPath = "/terminal/core/v1/network/ap/wall";
		private const string ApPowerPath = "/terminal/core/v1/network/ap/power";
		private const string ApChannelPath = "/terminal/core/v1/network/ap/channel";
		private const string GpsPath = "/terminal/core/v1/network/gps";
		private const string DetectionPath = "/terminal/core/v1/network/detection";
		private const string MobilePath = "/terminal/core/v1/network/mobile";

		public NetWorkRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// Reads all wired ports as one list; SetEthernetInfo writes the whole list back on the
		/// same path.
		/// </summary>
		public void GetEthernetInfo(Action<ResultData<EthernetListData>> onResult) => SendGet(EthernetPath, onResult);

		public void SetEthernetInfo(EthernetListData data, Action<ResultData<EthernetListData>> onResult) => SendPut(EthernetPath, data, onResult);

		public void GetWifiEnabled(Action<ResultData<WifiEnabledState>> onResult) => SendGet(WifiEnabledPath, onResult);

		/// <summary>
		/// The bool becomes OpenState 1 or 0, so false sends OpenState 0; the reply uses the same
		/// WifiEnabledState type.
		/// </summary>
		public void SetWifiEnabled(bool enabled, Action<ResultData<WifiEnabledState>> onResult) =>
			SendPut(WifiEnabledPath, new WifiEnabledState { OpenState = enabled ? 1 : 0 }, onResult);

		public void GetWifiList(Action<ResultData<WifiDescriptionList>> onResult) => SendGet(WifiListPath, onResult);

		/// <summary>
		/// Skips the callback style: it calls GatewayProtocol directly and returns the reply to the
		/// caller synchronously.
		/// </summary>
		public ResultData<WifiDescriptionList> GetWifiListSync() => GatewayProtocol.Instance.Get<WifiDescriptionList>(DeviceModel, WifiListPath);

		/// <summary>
		/// 连接一个 Wi-Fi。password 为空时按已保存的密码或开放网络连接。
		/// </summary>
		public void TryConnect(string ssid, string password, bool hidden, string security, Action<ResultData<object>> onResult) =>
			SendPost(WifiConnectPath, new { ssid, password, hidden, security }, onResult);

		/// <summary>
		/// Disconnect identifies the network by SSID, while Forget uses an id.
		/// </summary>
		public void Disconnect(string ssid, Action<ResultData<object>> onResult) => SendPost(WifiDisconnectPath, new { ssid }, onResult);

		public void Forget(string id, Action<ResultData<object>> onResult) => SendPost(WifiForgetPath, new { id }, onResult);

		/// <summary>
		/// Writes the Wi-Fi/AP mode state; no getter exists for this path.
		/// </summary>
		public void SetWifiApState(WiFiAPStationState state, Action<ResultData<WiFiAPStationState>> onResult) => SendPut(WifiApStationPath, state, onResult);

		public void GetWifiApAccount(Action<ResultData<WifiApDescription>> onResult) => SendGet(ApAccountPath, onResult);

		/// <summary>
		/// The reply is untyped (object), unlike GetWifiApAccount's WifiApDescription.
		/// </summary>
		public void SetWifiApAccount(WifiApDescription account, Action<ResultData<object>> onResult) => SendPut(ApAccountPath, account, onResult);

		/// <summary>
		/// The hotspot switch is read and written with the same APStatu type.
		/// </summary>
		public void GetApStatu(Action<ResultData<APStatu>> onResult) => SendGet(ApStatePath, onResult);

		public void SetApStatu(APStatu statu, Action<ResultData<APStatu>> onResult) => SendPut(ApStatePath, statu, onResult);

		public void GetApWallStatu(Action<ResultData<ApWallStatu>> onResult) => SendGet(ApWallPath, onResult);

		public void SetApWallStatu(ApWallStatu statu, Action<ResultData<ApWallStatu>> onResult) => SendPut(ApWallPath, statu, onResult);

		/// <summary>
		/// ApPowerInfo.value selects the transmit power mode; the setter's reply is untyped.
		/// </summary>
		public void GetApPowerInfo(Action<ResultData<ApPowerInfo>> onResult) => SendGet(ApPowerPath, onResult);

		public void SetApPowerInfo(ApPowerInfo info, Action<ResultData<object>> onResult) => SendPut(ApPowerPath, info, onResult);

		/// <summary>
		/// Read-only: lists the supported channels plus the automatic pick, and there is no channel
		/// setter here.
		/// </summary>
		public void GetChannelList(Action<ResultData<ApChannelList>> onResult) => SendGet(ApChannelPath, onResult);

		/// <summary>
		/// Read-only GPS data, returned in the WebSocket channel's WSGpsInfo model.
		/// </summary>
		public void GetGPSInfo(Action<ResultData<WSGpsInfo>> onResult) => SendGet(GpsPath, onResult);

		/// <summary>
		/// Network detection settings; SetNetDetectionInfo writes the whole NetworkDetection object
		/// back.
		/// </summary>
		public void GetNetDetectionInfo(Action<ResultData<NetworkDetection>> onResult) => SendGet(DetectionPath, onResult);

		public void SetNetDetectionInfo(NetworkDetection detection, Action<ResultData<NetworkDetection>> onResult) => SendPut(DetectionPath, detection, onResult);

		/// <summary>
		/// Mobile data switch; GET and PUT share the MobileNetworkInfo type.
		/// </summary>
		public void GetMobileInfo(Action<ResultData<MobileNetworkInfo>> onResult) => SendGet(MobilePath, onResult);

		public void SetMobileInfo(MobileNetworkInfo info, Action<ResultData<MobileNetworkInfo>> onResult) => SendPut(MobilePath, info, onResult);
	}
}
