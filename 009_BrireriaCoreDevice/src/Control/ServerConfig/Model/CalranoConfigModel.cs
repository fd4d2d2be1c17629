/*
 * What GetBindStatus returns. DataModel starts as an empty CalranoDataModel, so reading
 * DataModel.Token on a fresh instance gives null instead of throwing.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 设备绑定的云服务器：地址、账号、播放器名称与 token
	/// </summary>
	public class CalranoConfigModel
	{
		[JsonProperty("baseUrl")]
		public string BaseUrl { get; set; }

		[JsonProperty("userName")]
		public string UserName { get; set; }

		[JsonProperty("password")]
		public string Password { get; set; }

		[JsonProperty("serverPlayerName")]
		public string ServerPlayerName { get; set; }

		[JsonProperty("dataModel")]
		public CalranoDataModel DataModel { get; set; } = new CalranoDataModel();
	}
}
