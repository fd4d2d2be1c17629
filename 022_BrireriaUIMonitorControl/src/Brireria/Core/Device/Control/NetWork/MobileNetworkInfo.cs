namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 4G 移动数据开关
	/// </summary>
	public class MobileNetworkInfo
	{
		public bool enable { get; set; }
	}
}
