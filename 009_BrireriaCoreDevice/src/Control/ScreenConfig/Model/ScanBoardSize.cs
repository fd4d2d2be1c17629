/*
 * Reply of GetFirstLinkScanBoardCardInfo; its JSON key is connectedIndex, whereas ScanBoardInfo
 * uses connectIndex.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 屏体最上面一行第一个接收卡的位置与大小
	/// </summary>
	public class ScanBoardSize
	{
		[JsonProperty("portIndex")]
		public int PortIndex { get; set; }

		[JsonProperty("connectedIndex")]
		public int ConnectedIndex { get; set; }

		[JsonProperty("width")]
		public int Width { get; set; }

		[JsonProperty("height")]
		public int Height { get; set; }
	}
}
