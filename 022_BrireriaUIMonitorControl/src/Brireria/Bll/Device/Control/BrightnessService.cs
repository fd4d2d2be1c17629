using Brireria.Base.Log;
using brireria.Core.Device.Control.Brightness;
using brireria.Core.Device.Control.Brightness.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Bll.Device.Control
{
	/// <summary>
	/// 亮度服务：请求发往最近一次 SetDeviceModel 给定的设备；未设置设备时请求不发出，回调也不会被调用。
	/// </summary>
	public class BrightnessService
	{
		public static BrightnessService Instance { get; } = new BrightnessService();

		private BrightnessRepository _repository;

		private BrightnessService()
		{
		}

		public void SetDeviceModel(DeviceModel deviceModel)
		{
			if (deviceModel == null)
			{
				return;
			}

			NLogHelper.LogInfo("设置亮度服务的设备：" + deviceModel.Sn, "SetDeviceModel");
			_repository = new BrightnessRepository(deviceModel);
		}

		public void GetModel(Action<ResultData<BrightnessMode>> onResult) => _repository?.GetModel(onResult);

		public void SetModel(BrightnessMode mode, Action<ResultData<BrightnessMode>> onResult) => _repository?.SetModel(mode, onResult);

		public void GetScreenBrightness(Action<ResultData<BrightValue>> onResult) => _repository?.GetScreenBrightness(onResult);

		public void SetScreenBrightness(BrightValue value, Action<ResultData<BrightValue>> onResult) => _repository?.SetScreenBrightness(value, onResult);

		public void GetTimesAdjustSolution(Action<ResultData<BrightnessTimingSolution>> onResult) => _repository?.GetTimesAdjustSolution(onResult);

		public void SetTimesAdjustSolution(BrightnessTimingSolution solution, Action<ResultData<BrightnessTimingSolution>> onResult) => _repository?.SetTimesAdjustSolution(solution, onResult);

		public void GetAutoAdjustSolution(Action<ResultData<BrightnessAutoSolution>> onResult) => _repository?.GetAutoAdjustSolution(onResult);

		public void SetAutoAdjustSolution(BrightnessAutoSolution solution, Action<ResultData<BrightnessAutoSolution>> onResult) => _repository?.SetAutoAdjustSolution(solution, onResult);
	}
}
