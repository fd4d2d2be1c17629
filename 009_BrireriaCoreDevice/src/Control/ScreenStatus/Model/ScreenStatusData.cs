using Newtonsoft.Json;

namespace brireria.Core.Device.Control.ScreenStatus.Model
{
	/// <summary>
	/// 屏幕状态，如电源 "OPEN" / "CLOSE"
	/// </summary>
	public class ScreenStatusData
	{
		[JsonProperty("status")]
		public string Status { get; set; }
	}
}
