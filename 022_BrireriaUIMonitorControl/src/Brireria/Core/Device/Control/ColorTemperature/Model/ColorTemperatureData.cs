/*
 * Body for reading and writing color temperature as one integer Value.
 */
namespace brireria.Core.Device.Control.ColorTemperature.Model
{
	/// <summary>
	/// 色温（K）
	/// </summary>
	public class ColorTemperatureData
	{
		public int Value { get; set; }
	}
}
