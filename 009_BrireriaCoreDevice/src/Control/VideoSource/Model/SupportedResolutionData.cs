/*
 * Holds the resolutions the device reports, with each entry reusing the single-resolution model.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 设备支持的输出分辨率（按设备给出的顺序）
	/// </summary>
	public class SupportedResolutionData
	{
		/// <summary>
		/// Empty by default when the reply omits the key.
		/// </summary>
		[JsonProperty("resolutions")]
		public List<ResulutionData> Resolutions { get; set; } = new List<ResulutionData>();
	}
}
