/*
 * One entry of ScreenInfo.ScanInfos, holding two coordinate pairs, X/Y and XInPort/YInPort, plus
 * port, connection, column and row indices and a size. Every property maps to a camelCase key
 * through JsonProperty, so renaming a property leaves the JSON unchanged.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 一个箱体（接收卡）在屏体中的位置与连接
	/// </summary>
	public class ScanBoardInfo
	{
		[JsonProperty("connectIndex")]
		public int ConnectIndex { get; set; }

		[JsonProperty("colIndex")]
		public int ColIndex { get; set; }

		[JsonProperty("rowIndex")]
		public int RowIndex { get; set; }

		[JsonProperty("width")]
		public int Width { get; set; }

		[JsonProperty("height")]
		public int Height { get; set; }

		[JsonProperty("portIndex")]
		public int PortIndex { get; set; }

		[JsonProperty("x")]
		public int X { get; set; }

		[JsonProperty("y")]
		public int Y { get; set; }

		[JsonProperty("xInPort")]
		public int XInPort { get; set; }

		[JsonProperty("yInPort")]
		public int YInPort { get; set; }
	}
}
