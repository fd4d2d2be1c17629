using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 设备上的一个服务及其状态
	/// </summary>
	public class ServiceModel
	{
		/// <summary>
		/// State 为 1 表示服务已启动
		/// </summary>
		public static readonly int SERVICE_STATE_START = 1;

		[JsonProperty("serviceName")]
		public string ServiceName { get; set; }

		[JsonProperty("state")]
		public int State { get; set; }
	}
}
