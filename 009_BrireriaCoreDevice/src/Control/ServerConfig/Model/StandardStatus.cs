using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 云服务器的状态码列表，见 IServerConfigRepository 的常量
	/// </summary>
	public class StandardStatus
	{
		[JsonProperty("status")]
		public List<int> Status { get; set; }
	}
}
