/*
 * Color temperature client: GET and PUT of the current value on one path, plus a GET-only range
 * path, each reported through onResult.
 */
using brireria.Core.Device.Control.ColorTemperature.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.ColorTemperature
{
	/// <summary>
	/// 屏幕色温
	/// </summary>
	public class ColorTemperatureRepository : BaseRepository
	{
		private const string ValuePath = "/terminal/core/v1/screen/colortemperature";
		private const string RangePath = "/terminal/core/v1/screen/colortemperature/range";

		public ColorTemperatureRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetColorTemperature(Action<ResultData<ColorTemperatureData>> onResult) => SendGet(ValuePath, onResult);

		public void SetColorTemperature(ColorTemperatureData data, Action<ResultData<ColorTemperatureData>> onResult) => SendPut(ValuePath, data, onResult);

		/// <summary>
		/// The range is read-only, and nothing here checks SetColorTemperature values against it.
		/// </summary>
		public void GetColorTemperatureRange(Action<ResultData<ColorTemperatureRange>> onResult) => SendGet(RangePath, onResult);
	}
}
