/*
 * External-device client: each method sends one GET or PUT through BaseRepository to a fixed path
 * and reports the typed result to onResult. Multifunction-card sensors, the sensor directory and
 * LoRa are read-only here. Sensors, sensor config and RF can also be written.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.ExternalDevice.Model;
using Brireria.Core.Device.Control.TimeManager.Model;

namespace Brireria.Core.Device.Control.ExternalDevice
{
	/// <summary>
	/// 外部设备：多功能卡校正传感器、（本板）传感器及其配置文件、射频（LoRa）
	/// </summary>
	public class ExternalDeviceRepository : BaseRepository
	{
		private const string MFNSensorPath = "/terminal/core/v1/external/mfn/sensor";
		private const string SensorPath = "/terminal/core/v1/external/sensor";
		private const string SensorDirPath = "/terminal/core/v1/external/sensor/path";
		private const string SensorConfigPath = "/terminal/core/v1/external/sensor/config";
		private const string LoraPath = "/terminal/core/v1/external/lora";
		private const string RFPath = "/terminal/core/v1/external/rf";

		public ExternalDeviceRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// The reply is a list with one entry per multifunction card.
		/// </summary>
		public void GetMFNSensorInfo(Action<ResultData<List<MFNSensorList>>> onResult) => SendGet(MFNSensorPath, onResult);

		public void GetSensorInfo(Action<ResultData<SensorList>> onResult) => SendGet(SensorPath, onResult);

		/// <summary>
		/// Writes the whole sensor list at once; the reply body is left untyped.
		/// </summary>
		public void SetSensorInfo(SensorList sensorList, Action<ResultData<object>> onResult) => SendPut(SensorPath, sensorList, onResult);

		/// <summary>
		/// Reads the device directory for sensor config files, which is a separate path from the
		/// sensor list.
		/// </summary>
		public void GetSensorPath(Action<ResultData<SensorPath>> onResult) => SendGet(SensorDirPath, onResult);

		/// <summary>
		/// The reply body is left untyped (object).
		/// </summary>
		public void SetSensorUpdateConfig(SensorUpdateConfig config, Action<ResultData<object>> onResult) => SendPut(SensorConfigPath, config, onResult);

		public void GetLoraInfo(Action<ResultData<LoraInfo>> onResult) => SendGet(LoraPath, onResult);

		public void GetRFInfo(Action<ResultData<RFManageInfo>> onResult) => SendGet(RFPath, onResult);

		public void SetRFInfo(RFManageInfo info, Action<ResultData<RFManageInfo>> onResult) => SendPut(RFPath, info, onResult);
	}
}
