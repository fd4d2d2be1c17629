/*
 * Reply of SetScreenConfigInfo; portsLoadInfo has no JsonProperty attribute and starts empty, so
 * it stays an empty list when the reply omits it.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 配屏下发结果：ErrorCode 为带载检查结果，portsLoadInfo 为各网口带载
	/// </summary>
	public class OverLoadInfo
	{
		[JsonProperty("errorCode")]
		public int ErrorCode { get; set; }

		public List<PortLoadInfo> portsLoadInfo { get; set; } = new List<PortLoadInfo>();
	}
}
