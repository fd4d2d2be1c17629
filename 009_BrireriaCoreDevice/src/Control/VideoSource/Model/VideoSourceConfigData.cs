/*
 * Maps the HDMI configuration's source number and scale flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// HDMI 配置（V1 视频源）。VideoSource 为 0 表示内部源。
	/// 读回后修改再下发，所以设备给出的其他项原样保留
	/// </summary>
	public class VideoSourceConfigData
	{
		[JsonProperty("videoSource")]
		public int VideoSource { get; set; }

		[JsonProperty("isScale")]
		public bool IsScale { get; set; }

		/// <summary>
		/// Newtonsoft fills this on read with every key not bound to a property and writes those
		/// keys out again on serialization; it stays null if nothing extra arrived.
		/// </summary>
		[JsonExtensionData]
		private IDictionary<string, JToken> _otherItems;
	}
}
