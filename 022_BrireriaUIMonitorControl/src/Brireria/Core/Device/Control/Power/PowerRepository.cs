/*
 * Maps each multifunction-card power operation to a fixed device endpoint. GetPowerConfig is the
 * only synchronous call and returns the capability set straight from the gateway protocol. The
 * other calls pass their result to a callback through the base class's SendGet and SendPut. The
 * delay path and the relay-label path each serve both a read and a write. Labels and per-index
 * switching are written to their own PUT paths.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Control.Power.Model;

namespace Brireria.Core.Device.Control.Power
{
	/// <summary>
	/// 多功能卡电源：能力集、继电器状态与开关、标签、上电延时
	/// </summary>
	public class PowerRepository : BaseRepository
	{
		private const string ConfigPath = "/terminal/core/v1/power/config";
		private const string FunctionPath = "/terminal/core/v1/power/function";
		private const string FunctionIndexPath = "/terminal/core/v1/power/function/index";
		private const string FunctionLabelPath = "/terminal/core/v1/power/function/label";
		private const string DelayTimePath = "/terminal/core/v1/power/function/delay";
		private const string RelayLabelPath = "/terminal/core/v1/power/relay/label";

		public PowerRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public ResultData<PowerManager> GetPowerConfig() => GatewayProtocol.Instance.Get<PowerManager>(DeviceModel, ConfigPath);

		public void GetFunpowerInfo(Action<ResultData<FunPowerInfo>> onResult) => SendGet(FunctionPath, onResult);

		/// <summary>
		/// The whole list goes out in one PUT, so several cards can be switched in a single
		/// request.
		/// </summary>
		public void SetFunPowerInfoByPowerIndex(List<FunPowerInfoSet> conditions, Action<ResultData<object>> onResult) => SendPut(FunctionIndexPath, conditions, onResult);

		public void SetFunPowerLable(FunPowerInfoForLCT info, Action<ResultData<object>> onResult) => SendPut(FunctionLabelPath, info, onResult);

		public void GetFunDelayTime(Action<ResultData<FunDelayTime>> onResult) => SendGet(DelayTimePath, onResult);

		public void SetFunDelayTime(FunDelayTime delayTime, Action<ResultData<object>> onResult) => SendPut(DelayTimePath, delayTime, onResult);

		public void GetRelayPowerInfo(Action<ResultData<RelayPower>> onResult) => SendGet(RelayLabelPath, onResult);

		public void SetRelayPowerLable(RelayPower relayPower, Action<ResultData<object>> onResult) => SendPut(RelayLabelPath, relayPower, onResult);
	}
}
