/*
 * Reads the device's time settings through the base class's SendGet, building each path from one
 * shared prefix. Results arrive through the callback. Only reads are offered here.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.Control.TimeManager.Model;

namespace Brireria.Core.Device.Control.TimeManager
{
	/// <summary>
	/// 终端对时：对时配置（NTP/GPS/Lora/手动）、终端 NTP 服务、终端时间与时区
	/// </summary>
	public class TimeManagerRepository : BaseRepository
	{
		private const string Prefix = "/terminal/core/v1/time";

		public TimeManagerRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetCorrectTimeConfig(Action<ResultData<CorrectTimeConfig>> onResult) => SendGet(Prefix + "/correct", onResult);

		public void GetNtpServiceInfo(Action<ResultData<NTPServiceInfo>> onResult) => SendGet(Prefix + "/ntp/service", onResult);

		public void GetTimeAndZone(Action<ResultData<TimeAndZone>> onResult) => SendGet(Prefix + "/zone", onResult);
	}
}
