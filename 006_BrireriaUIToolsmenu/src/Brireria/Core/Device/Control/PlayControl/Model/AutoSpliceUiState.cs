/*
 * A plain settable holder with no logic of its own: every member is an auto-property, and all
 * start as false or zero until the page fills them in.
 */
namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 多屏拼接页面上的当前取值，用来生成下发请求和判断是否有改动
	/// </summary>
	public class AutoSpliceUiState
	{
		public bool IsLegacy { get; set; }

		/// <summary>
		/// 旧协议的开关
		/// </summary>
		public bool Enable { get; set; }

		/// <summary>
		/// 新协议的拼接模式
		/// </summary>
		public int SelectedSpliceMode { get; set; }

		public int Direction { get; set; }

		public int Mode { get; set; }

		public int Amount { get; set; }

		public int Width { get; set; }

		public int ScreenWidth { get; set; }

		public int MaxAmount { get; set; }

		public int MinScreenWidth { get; set; }

		public int MaxScreenWidth { get; set; }
	}
}
