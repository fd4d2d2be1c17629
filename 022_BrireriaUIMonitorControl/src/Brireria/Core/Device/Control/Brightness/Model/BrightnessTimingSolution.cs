/*
 * GET and PUT body for the timed scheme; Conditions starts as an empty list.
 */
namespace brireria.Core.Device.Control.Brightness.Model
{
	/// <summary>
	/// 定时亮度方案
	/// </summary>
	public class BrightnessTimingSolution
	{
		public List<BrightnessCondition> Conditions { get; set; } = new List<BrightnessCondition>();
	}
}
