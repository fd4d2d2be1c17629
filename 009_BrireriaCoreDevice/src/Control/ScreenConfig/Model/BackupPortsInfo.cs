/*
 * Body of SetBackupPortsInfo; the list starts empty, so an unfilled instance sends an empty array,
 * not null.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 接收卡备份（冗余）网口
	/// </summary>
	public class BackupPortsInfo
	{
		[JsonProperty("redundancyPortsInfoList")]
		public List<BackupPortInfo> RedundancyPortsInfoList { get; set; } = new List<BackupPortInfo>();
	}
}
