/*
 * Brightness body for GET and PUT; the parameterless constructor leaves Ratio at 0.
 */
namespace brireria.Core.Device.Control.Brightness.Model
{
	/// <summary>
	/// 屏幕亮度，百分比 0–100
	/// </summary>
	public class BrightValue
	{
		public BrightValue()
		{
		}

		public BrightValue(float ratio)
		{
			Ratio = ratio;
		}

		public float Ratio { get; set; }
	}
}
