/*
 * Wraps the source number sent when switching sources, serialized under the key "source".
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 要切换到的视频源编号
	/// </summary>
	public class CurrentSource
	{
		[JsonProperty("source")]
		public int Source { get; set; }
	}
}
