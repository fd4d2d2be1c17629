/*
 * Nested in PlayerIdentifierList; IdentifierList has no initializer, so it is null when the reply
 * omits it.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 云服务器分配的播放器标识
	/// </summary>
	public class PlayerIdentifierData
	{
		[JsonProperty("identifierList")]
		public List<string> IdentifierList { get; set; }
	}
}
