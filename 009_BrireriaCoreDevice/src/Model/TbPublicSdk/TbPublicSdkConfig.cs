/*
 * Public SDK reverse-server settings implementing IModel. The empty constructor serves
 * deserialization and the full one fills all four fields. JsonProperty pins the lower-case keys
 * host, port, timeout and isEncrypt.
 */
using Brireria.Base.Utils.Models;
using Newtonsoft.Json;

namespace Brireria.Core.Device.Model.TbPublicSdk
{
	/// <summary>
	/// 公版 SDK 反向服务器配置；Timeout 为毫秒
	/// </summary>
	public class TbPublicSdkConfig : IModel
	{
		public TbPublicSdkConfig()
		{
		}

		public TbPublicSdkConfig(string host, int port, long timeout, bool isEncrypt)
		{
			Host = host;
			Port = port;
			Timeout = timeout;
			IsEncrypt = isEncrypt;
		}

		[JsonProperty("host")]
		public string Host { get; set; }

		[JsonProperty("port")]
		public int Port { get; set; }

		[JsonProperty("timeout")]
		public long Timeout { get; set; }

		[JsonProperty("isEncrypt")]
		public bool IsEncrypt { get; set; }
	}
}
