using Brireria.Base.Log;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;

namespace Brireria.Bll.Device
{
	/// <summary>
	/// 网络设置服务：请求发往最近一次 SetDeviceModel 给定的设备。未设置设备时请求不发出，回调也不会被调用
	/// （同步读取返回 null）。
	/// </summary>
	public class NetWorkService
	{
		public static NetWorkService Instance { get; } = new NetWorkService();

		private NetWorkRepository _repository;

		private NetWorkService()
		{
		}

		/// <summary>
		/// 当前设备
		/// </summary>
		public DeviceModel DeviceModel { get; private set; }

		public void SetDeviceModel(DeviceModel deviceModel)
		{
			if (deviceModel == null)
			{
				return;
			}

			NLogHelper.LogInfo("设置网络服务的设备：" + deviceModel.Sn, "SetDeviceModel");
			DeviceModel = deviceModel;
			_repository = new NetWorkRepository(deviceModel);
		}

		/// <summary>
		/// 给定设备时发往该设备，否则发往当前设备
		/// </summary>
		private NetWorkRepository Repository(DeviceModel deviceModel) => deviceModel == null ? _repository : new NetWorkRepository(deviceModel);

		public void GetEthernetInfo(Action<ResultData<EthernetListData>> onResult) => _repository?.GetEthernetInfo(onResult);

		public void SetEthernetInfo(EthernetListData data, Action<ResultData<EthernetListData>> onResult) => _repository?.SetEthernetInfo(data, onResult);

		public void GetWifiEnabled(Action<ResultData<WifiEnabledState>> onResult) => _repository?.GetWifiEnabled(onResult);

		public void SetWifiEnabled(bool enabled, Action<ResultData<WifiEnabledState>> onResult) => _repository?.SetWifiEnabled(enabled, onResult);

		public void GetWifiList(Action<ResultData<WifiDescriptionList>> onResult) => _repository?.GetWifiList(onResult);

		public ResultData<WifiDescriptionList> GetWifiListSync() => _repository?.GetWifiListSync();

		public void TryConnect(string ssid, string password, bool hidden, string security, Action<ResultData<object>> onResult, DeviceModel deviceModel = null) =>
			Repository(deviceModel)?.TryConnect(ssid, password, hidden, security, onResult);

		public void Disconnect(string ssid, Action<ResultData<object>> onResult, DeviceModel deviceModel = null) => Repository(deviceModel)?.Disconnect(ssid, onResult);

		public void Forget(string id, Action<ResultData<object>> onResult, DeviceModel deviceModel = null) => Repository(deviceModel)?.Forget(id, onResult);

		public void SetWifiApState(WiFiAPStationState state, Action<ResultData<WiFiAPStationState>> onResult) => _repository?.SetWifiApState(state, onResult);

		public void GetWifiApAccount(Action<ResultData<WifiApDescription>> onResult) => _repository?.GetWifiApAccount(onResult);

		public void SetWifiApAccount(WifiApDescription account, Action<ResultData<object>> onResult) => _repository?.SetWifiApAccount(account, onResult);

		public void GetApStatu(Action<ResultData<APStatu>> onResult) => _repository?.GetApStatu(onResult);

		public void SetApStatu(APStatu statu, Action<ResultData<APStatu>> onResult) => _repository?.SetApStatu(statu, onResult);

		public void GetApWallStatu(Action<ResultData<ApWallStatu>> onResult) => _repository?.GetApWallStatu(onResult);

		public void SetApWallStatu(ApWallStatu statu, Action<ResultData<ApWallStatu>> onResult) => _repository?.SetApWallStatu(statu, onResult);

		public void GetApPowerInfo(Action<ResultData<ApPowerInfo>> onResult) => _repository?.GetApPowerInfo(onResult);

		public void SetApPowerInfo(ApPowerInfo info, Action<ResultData<object>> onResult) => _repository?.SetApPowerInfo(info, onResult);

		public void GetChannelList(Action<ResultData<ApChannelList>> onResult) => _repository?.GetChannelList(onResult);

		public void GetGPSInfo(Action<ResultData<WSGpsInfo>> onResult) => _repository?.GetGPSInfo(onResult);

		public void GetNetDetectionInfo(Action<ResultData<NetworkDetection>> onResult) => _repository?.GetNetDetectionInfo(onResult);

		public void SetNetDetectionInfo(NetworkDetection detection, Action<ResultData<NetworkDetection>> onResult) => _repository?.SetNetDetectionInfo(detection, onResult);

		public void GetMobileInfo(Action<ResultData<MobileNetworkInfo>> onResult) => _repository?.GetMobileInfo(onResult);

		public void SetMobileInfo(MobileNetworkInfo info, Action<ResultData<MobileNetworkInfo>> onResult) => _repository?.SetMobileInfo(info, onResult);
	}
}
