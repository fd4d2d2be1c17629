namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 文件名列表查询的文件类别
	/// </summary>
	public enum JtFileType : byte
	{
		/// <summary>局部更新文件</summary>
		PartialUpdate = 0,
	}
}
