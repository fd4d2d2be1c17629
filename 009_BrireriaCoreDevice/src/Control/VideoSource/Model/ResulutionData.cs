/*
 * Carries one resolution string under the key "resolution", used both for reading and for setting.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 输出分辨率，如 "1920x1080"
	/// </summary>
	public class ResulutionData
	{
		[JsonProperty("resolution")]
		public string Resolution { get; set; }
	}
}
