using Brireria.Base.Log;
using brireria.Core.Device.Control.ColorTemperature;
using brireria.Core.Device.Control.ColorTemperature.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Bll.Device.Control
{
	/// <summary>
	/// 色温服务：请求发往最近一次 SetDeviceModel 给定的设备；未设置设备时请求不发出，回调也不会被调用。
	/// </summary>
	public class ColorTemperatureService
	{
		public static ColorTemperatureService Instance { get; } = new ColorTemperatureService();

		private ColorTemperatureRepository _repository;

		private ColorTemperatureService()
		{
		}

		public void SetDeviceModel(DeviceModel deviceModel)
		{
			if (deviceModel == null)
			{
				return;
			}

			NLogHelper.LogInfo("设置色温服务的设备：" + deviceModel.Sn, "SetDeviceModel");
			_repository = new ColorTemperatureRepository(deviceModel);
		}

		public void GetColorTemperature(Action<ResultData<ColorTemperatureData>> onResult) => _repository?.GetColorTemperature(onResult);

		public void SetColorTemperature(ColorTemperatureData data, Action<ResultData<ColorTemperatureData>> onResult) => _repository?.SetColorTemperature(data, onResult);

		public void GetColorTemperatureRange(Action<ResultData<ColorTemperatureRange>> onResult) => _repository?.GetColorTemperatureRange(onResult);
	}
}
