namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 分组类型
	/// </summary>
	public enum GroupType
	{
		/// <summary>设备分组</summary>
		Device = 0,
		/// <summary>虚拟分组</summary>
		Virtual = 1,
	}
}
