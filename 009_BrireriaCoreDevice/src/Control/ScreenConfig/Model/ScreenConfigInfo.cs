/*
 * Sent by SetScreenConfigInfo, SetPortConfigInfo and CheckResolutionStatus, and returned by
 * GetScreenConfigInfo. ScreenAttributes starts as an empty list, but ScreenLimit starts null.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 配屏信息（屏体配置表）
	/// </summary>
	public class ScreenConfigInfo
	{
		[JsonProperty("isCheckPortLoad")]
		public bool IsCheckPortLoad { get; set; }

		[JsonProperty("screenAttributes")]
		public List<ScreenInfo> ScreenAttributes { get; set; } = new List<ScreenInfo>();

		[JsonProperty("screenLimit")]
		public ScreenLimit ScreenLimit { get; set; }
	}
}
