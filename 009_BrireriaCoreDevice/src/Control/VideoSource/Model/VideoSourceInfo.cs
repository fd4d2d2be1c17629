/*
 * Maps one entry of the all-sources listing: its number, whether it is an internal source, and its
 * display name.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 一个视频源（V2）
	/// </summary>
	public class VideoSourceInfo
	{
		[JsonProperty("sourceNum")]
		public int SourceNum { get; set; }

		[JsonProperty("isInternalSource")]
		public bool IsInternalSource { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }
	}
}
