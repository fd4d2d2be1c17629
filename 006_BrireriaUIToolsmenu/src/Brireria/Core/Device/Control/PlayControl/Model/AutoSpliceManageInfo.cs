namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 多屏拼接（自动拼接）设置。旧协议只有开关 Enable；新协议另有拼接模式 SpliceMode（0 关闭、1 自动、2 自适应）
	/// 和主从标识 IsMasterDevice（从设备不能修改）
	/// </summary>
	public class AutoSpliceManageInfo
	{
		public bool Enable { get; set; }

		/// <summary>
		/// 新协议的拼接模式；旧协议设备不带此项（null）
		/// </summary>
		public int? SpliceMode { get; set; }

		/// <summary>
		/// 是否主设备；设备未报告时为 null
		/// </summary>
		public bool? IsMasterDevice { get; set; }

		public AutoSpliceInfo Info { get; set; }

		public class AutoSpliceInfo
		{
			/// <summary>
			/// 0 从左向右，1 从右向左
			/// </summary>
			public int Direction { get; set; }

			/// <summary>
			/// 0 按数量，1 按宽度
			/// </summary>
			public int Mode { get; set; }

			/// <summary>
			/// 拼接总宽度（像素）
			/// </summary>
			public int TotalLength { get; set; }

			public SpliceHdmiConfigInfo SpliceHdmiConfig { get; set; }
		}

		public class SpliceHdmiConfigInfo
		{
			public AutospliceHdmiConfigInfo AutospliceHdmiConfig { get; set; }
		}

		/// <summary>
		/// 设备报告的拼接限制：最多屏数、总宽度的上下限
		/// </summary>
		public class AutospliceHdmiConfigInfo
		{
			public int? MaxNum { get; set; }

			public int? MinWidth { get; set; }

			public int? MaxWidth { get; set; }
		}
	}
}
