namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// AP（设备热点）开关
	/// </summary>
	public class APStatu
	{
		public bool enable { get; set; }
	}
}
