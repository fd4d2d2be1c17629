/*
 * Read-only reply giving the supported minimum and maximum color temperature.
 */
namespace brireria.Core.Device.Control.ColorTemperature.Model
{
	/// <summary>
	/// 设备支持的色温范围（K）
	/// </summary>
	public class ColorTemperatureRange
	{
		public int MinValue { get; set; }

		public int MaxValue { get; set; }
	}
}
