/*
 * Body of BindCareServer; authPassword alone has no JsonProperty attribute, so its key comes from
 * the property name.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 设备绑定屏老板：服务器地址与账号
	/// </summary>
	public class CareBindRequest
	{
		[JsonProperty("url")]
		public string Url { get; set; }

		[JsonProperty("userName")]
		public string UserName { get; set; }

		public string authPassword { get; set; }
	}
}
