/*
 * Single-flag body that SetMappingStatus sends to switch mapping on or off.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 屏幕映射开关
	/// </summary>
	public class MappingInfo
	{
		[JsonProperty("state")]
		public bool State { get; set; }
	}
}
