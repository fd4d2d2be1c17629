/*
 * Maps the device's listing of every video source together with the number of the current source.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 全部视频源与当前源编号（V2）
	/// </summary>
	public class AllVideoSourceInfo
	{
		[JsonProperty("currentSource")]
		public int CurrentSource { get; set; }

		/// <summary>
		/// Starts as an empty list, so it can be enumerated when the reply omits the key.
		/// </summary>
		[JsonProperty("videoSourceList")]
		public List<VideoSourceInfo> VideoSourceList { get; set; } = new List<VideoSourceInfo>();
	}
}
