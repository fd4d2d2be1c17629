/*
 * Nested in CalranoConfigModel; Token is null until it is set or read from JSON.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 云服务器的登录凭据
	/// </summary>
	public class CalranoDataModel
	{
		[JsonProperty("token")]
		public string Token { get; set; }
	}
}
