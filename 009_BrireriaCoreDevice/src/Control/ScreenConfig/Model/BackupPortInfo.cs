/*
 * One entry of BackupPortsInfo's list; portNO alone lacks a JsonProperty attribute, so its JSON
 * name comes from the property name.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 一个网口的冗余信息；网口号从 1 开始，备份口的 BelongMainPort 为其主口
	/// </summary>
	public class BackupPortInfo
	{
		public int portNO { get; set; }

		[JsonProperty("isMainPort")]
		public bool IsMainPort { get; set; }

		[JsonProperty("belongMainPort")]
		public int BelongMainPort { get; set; }
	}
}
