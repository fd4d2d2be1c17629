/*
 * GET and PUT body carrying the adjustment mode as an AdjustModel value.
 */
using brireria.Core.Device.Control.CommonModel.CommonEnum;

namespace brireria.Core.Device.Control.Brightness.Model
{
	/// <summary>
	/// 亮度调节方式：手动，或按定时方案
	/// </summary>
	public class BrightnessMode
	{
		public AdjustModel AdjustModel { get; set; }
	}
}
