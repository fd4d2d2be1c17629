/*
 * Immutable body that GetPlayerToken posts. The get-only properties are set once in the
 * constructor and serialized under their JsonProperty names.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 向云服务器取 token 的账号
	/// </summary>
	public class GetPlayerInfo
	{
		public GetPlayerInfo(string userName, string password, int type)
		{
			UserName = userName;
			Password = password;
			Type = type;
		}

		[JsonProperty("userName")]
		public string UserName { get; }

		[JsonProperty("password")]
		public string Password { get; }

		[JsonProperty("type")]
		public int Type { get; }
	}
}
