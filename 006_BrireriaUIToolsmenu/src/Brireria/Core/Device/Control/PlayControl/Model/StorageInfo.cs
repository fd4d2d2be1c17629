namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 设备的一个存储：Type 为 LOCAL（本机）或 EXTERNAL（U 盘等），大小以字节计
	/// </summary>
	public class StorageInfo
	{
		public string Name { get; set; }

		public string Type { get; set; }

		public double DiskTotalSize { get; set; }

		public double DiskAvailableSize { get; set; }

		/// <summary>
		/// 是否外接存储
		/// </summary>
		public bool IsExtend { get; set; }
	}
}
