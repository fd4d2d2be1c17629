/*
 * One element of the list GetLinkStates returns; Status is an int code rather than a bool,
 * PortIndex and BelongPort are ints, and LoadRate is a float.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 网口链路状态：Status 为 1 表示已连接；备份口的 BelongPort 为其主口
	/// </summary>
	public class PortLinkInfo
	{
		[JsonProperty("portIndex")]
		public int PortIndex { get; set; }

		[JsonProperty("status")]
		public int Status { get; set; }

		[JsonProperty("isMasterPort")]
		public bool IsMasterPort { get; set; }

		[JsonProperty("belongPort")]
		public int BelongPort { get; set; }

		[JsonProperty("loadRate")]
		public float LoadRate { get; set; }
	}
}
