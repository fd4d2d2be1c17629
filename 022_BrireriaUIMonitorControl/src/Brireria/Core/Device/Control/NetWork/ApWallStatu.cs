namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// AP 隔离开关（true 时连入热点的终端互相隔离）
	/// </summary>
	public class ApWallStatu
	{
		public bool state { get; set; }
	}
}
