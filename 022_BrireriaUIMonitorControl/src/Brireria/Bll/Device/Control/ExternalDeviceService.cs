using Brireria.Base.Log;
using Brireria.Core.Device.Control.ExternalDevice;
using Brireria.Core.Device.Control.ExternalDevice.Model;
using Brireria.Core.Device.Control.TimeManager.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Bll.Device.Control
{
	/// <summary>
	/// 外部设备服务：请求发往最近一次 SetDeviceModel 给定的设备；未设置设备时请求不发出，回调也不会被调用。
	/// </summary>
	public class ExternalDeviceService
	{
		public static ExternalDeviceService Instance { get; } = new ExternalDeviceService();

		private ExternalDeviceRepository _repository;

		private ExternalDeviceService()
		{
		}

		public void SetDeviceModel(DeviceModel deviceModel)
		{
			if (deviceModel == null)
			{
				return;
			}

			NLogHelper.LogInfo("设置外部设备服务的设备：" + deviceModel.Sn, "SetDeviceModel");
			_repository = new ExternalDeviceRepository(deviceModel);
		}

		public void GetMFNSensorInfo(Action<ResultData<List<MFNSensorList>>> onResult) => _repository?.GetMFNSensorInfo(onResult);

		public void GetSensorInfo(Action<ResultData<SensorList>> onResult) => _repository?.GetSensorInfo(onResult);

		public void SetSensorInfo(SensorList sensorList, Action<ResultData<object>> onResult) => _repository?.SetSensorInfo(sensorList, onResult);

		public void GetSensorPath(Action<ResultData<SensorPath>> onResult) => _repository?.GetSensorPath(onResult);

		public void SetSensorUpdateConfig(SensorUpdateConfig config, Action<ResultData<object>> onResult) => _repository?.SetSensorUpdateConfig(config, onResult);

		/// <summary>
		/// 设备是否装有 LoRa 模块；读取失败按没有
		/// </summary>
		public void IsSupportLora(Action<bool> onResult)
		{
			_repository?.GetLoraInfo(result => onResult?.Invoke(result != null && result.IsSuccess && result.Data?.IsExisted == true));
		}

		/// <summary>
		/// 读取射频配置：成功时 onSuccess 得到配置（无内容时为 null），失败时 onError 得到错误码
		/// </summary>
		public void GetRFInfo(Action<RFManageInfo> onSuccess, Action<int> onError)
		{
			_repository?.GetRFInfo(result =>
			{
				if (result != null && result.IsSuccess)
				{
					onSuccess?.Invoke(result.Data);
					return;
				}

				onError?.Invoke(result?.Code ?? -1);
			});
		}

		public void SetRFInfo(RFManageInfo info, Action<RFManageInfo> onSuccess, Action<int> onError)
		{
			_repository?.SetRFInfo(info, result =>
			{
				if (result != null && result.IsSuccess)
				{
					onSuccess?.Invoke(result.Data);
					return;
				}

				onError?.Invoke(result?.Code ?? -1);
			});
		}
	}
}
