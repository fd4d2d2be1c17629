using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.NetWork.model
{
	/// <summary>
	/// 终端自身的 NTP 对时服务（作为 NTP 服务器为其他终端对时）
	/// </summary>
	public class NTPServiceInfo
	{
		[JsonProperty("enable")]
		public bool Enable { get; set; }
	}
}
