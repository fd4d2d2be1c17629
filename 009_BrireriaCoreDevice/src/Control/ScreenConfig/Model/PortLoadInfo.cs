/*
 * One element of OverLoadInfo.portsLoadInfo, pairing a port's maximum load, an int, with its load
 * rate, a float.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 一个网口的带载
	/// </summary>
	public class PortLoadInfo
	{
		[JsonProperty("portIndex")]
		public int PortIndex { get; set; }

		[JsonProperty("portMaxLoad")]
		public int PortMaxLoad { get; set; }

		[JsonProperty("loadRate")]
		public float LoadRate { get; set; }
	}
}
