/*
 * Carries one version string that Newtonsoft reads from the JSON key "value".
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.Play
{
	/// <summary>
	/// 设备播放器的消息标准版本，如 "V1.0"
	/// </summary>
	public class PlayVersion
	{
		[JsonProperty("value")]
		public string Value { get; set; }
	}
}
