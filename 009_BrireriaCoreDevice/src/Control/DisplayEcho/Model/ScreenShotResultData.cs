/*
 * Screenshot reply; Json.NET fills Path from the "path" field.
 */
using Newtonsoft.Json;

namespace brireria.Core.Device.Control.DisplayEcho.Model
{
	/// <summary>
	/// 截图结果：图片在设备上的路径
	/// </summary>
	public class ScreenShotResultData
	{
		[JsonProperty("path")]
		public string Path { get; set; }
	}
}
