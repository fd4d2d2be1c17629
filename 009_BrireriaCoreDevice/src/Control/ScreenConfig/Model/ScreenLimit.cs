/*
 * Nested in ScreenConfigInfo as ScreenLimit; both widths are plain ints with no range enforced
 * here.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 屏体宽度上限（单网口、总宽），0 表示不限制
	/// </summary>
	public class ScreenLimit
	{
		[JsonProperty("maxPortWidth")]
		public int MaxPortWidth { get; set; }

		[JsonProperty("maxTotalWidth")]
		public int MaxTotalWidth { get; set; }
	}
}
