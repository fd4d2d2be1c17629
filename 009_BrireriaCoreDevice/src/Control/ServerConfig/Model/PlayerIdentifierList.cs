/*
 * Reply of GetPlayerIdentifierList; the identifiers sit one level down, in Data.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 取播放器标识的回应
	/// </summary>
	public class PlayerIdentifierList
	{
		[JsonProperty("data")]
		public PlayerIdentifierData Data { get; set; }
	}
}
