using Brireria.Base.Log;
using Brireria.Core.Device.Control.Power;
using Brireria.Core.Device.Control.Power.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Bll.Device.Control
{
	/// <summary>
	/// 多功能卡电源服务：请求发往最近一次 SetDeviceModel 给定的设备；未设置设备时请求不发出，回调也不会被调用
	/// （能力集读作 null）。
	/// </summary>
	public class PowerService
	{
		public static PowerService Instance { get; } = new PowerService();

		private PowerRepository _repository;

		private PowerService()
		{
		}

		public void SetDeviceModel(DeviceModel deviceModel)
		{
			if (deviceModel == null)
			{
				return;
			}

			NLogHelper.LogInfo("设置多功能卡电源服务的设备：" + deviceModel.Sn, "SetDeviceModel");
			_repository = new PowerRepository(deviceModel);
		}

		/// <summary>
		/// 同步读取多功能卡电源能力集；失败时为 null
		/// </summary>
		public PowerManager GetPowerConfig()
		{
			var result = _repository?.GetPowerConfig();
			return result != null && result.IsSuccess ? result.Data : null;
		}

		public void GetFunpowerInfo(Action<ResultData<FunPowerInfo>> onResult) => _repository?.GetFunpowerInfo(onResult);

		/// <summary>
		/// 按继电器序号开关继电器（Status 0 开，1 关）
		/// </summary>
		public void SetFunPowerInfoByPowerIndex(List<FunPowerInfoSet> conditions, Action<ResultData<object>> onResult) => _repository?.SetFunPowerInfoByPowerIndex(conditions, onResult);

		public void SetFunPowerLable(FunPowerInfoForLCT info, Action<ResultData<object>> onResult) => _repository?.SetFunPowerLable(info, onResult);

		/// <summary>
		/// 读取上电延时（秒）
		/// </summary>
		public void GetFunDelayTime(Action<ResultData<int>> onResult)
		{
			_repository?.GetFunDelayTime(result => onResult?.Invoke(new ResultData<int>(result.Code, result.Data?.DelayTime ?? 0, result.Message, result.OriginalMessage, result.OriginalData) { Sn = result.Sn }));
		}

		public void SetFunDelayTime(int delayTime, Action<ResultData<object>> onResult) => _repository?.SetFunDelayTime(new FunDelayTime { DelayTime = delayTime }, onResult);

		public void GetRelayPowerInfo(Action<ResultData<RelayPower>> onResult) => _repository?.GetRelayPowerInfo(onResult);

		public void SetRelayPowerLable(RelayPower relayPower, Action<ResultData<object>> onResult) => _repository?.SetRelayPowerLable(relayPower, onResult);
	}
}
