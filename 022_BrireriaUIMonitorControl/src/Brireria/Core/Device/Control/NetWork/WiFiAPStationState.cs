namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 无线网卡工作模式（AP 与 Station 互斥）：0 AP，1 Station
	/// </summary>
	public class WiFiAPStationState
	{
		public int state { get; set; }
	}
}
