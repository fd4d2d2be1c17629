/*
 * Body of SetRealScreenResolution and reply of GetRealScreenResolution, both on the
 * real-resolution path.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 屏幕真实分辨率（点数总和）
	/// </summary>
	public class ScreenSize
	{
		[JsonProperty("width")]
		public int Width { get; set; }

		[JsonProperty("height")]
		public int Height { get; set; }
	}
}
