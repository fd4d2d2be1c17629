/*
 * Reply shape of both the installed and the running app queries; AppInfos has no initializer, so
 * it is null when omitted.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 已安装（或运行中）的软件列表
	/// </summary>
	public class InstalledAppInfoList
	{
		[JsonProperty("appInfos")]
		public List<InstalledAppInfo> AppInfos { get; set; }
	}
}
