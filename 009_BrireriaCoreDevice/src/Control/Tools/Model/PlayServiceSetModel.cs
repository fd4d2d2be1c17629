using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 要启动 / 停止的服务
	/// </summary>
	public class PlayServiceSetModel
	{
		/// <summary>
		/// 播放服务的名称
		/// </summary>
		public static readonly string PLAYSERVICE_NAME = "PlayService";

		[JsonProperty("serviceName")]
		public string ServiceName { get; set; }
	}
}
