/*
 * One entry of ScreenConfigInfo.ScreenAttributes. XCount and YCount give the row and column counts
 * for the cabinets listed one by one in ScanInfos, which starts as an empty list.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 一个屏体：行列数、网口数与箱体；ScreenType 2 为复杂屏
	/// </summary>
	public class ScreenInfo
	{
		[JsonProperty("xCount")]
		public int XCount { get; set; }

		[JsonProperty("yCount")]
		public int YCount { get; set; }

		[JsonProperty("portNumber")]
		public int PortNumber { get; set; }

		[JsonProperty("screenType")]
		public int ScreenType { get; set; }

		[JsonProperty("scanInfos")]
		public List<ScanBoardInfo> ScanInfos { get; set; } = new List<ScanBoardInfo>();
	}
}
