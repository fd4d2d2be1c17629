namespace brireria.Core.Device.Control.PlayControl.Model
{
	/// <summary>
	/// 一张接收卡：所在网口 PortIndex 与该网口上的级联序号 ConnectedIndex
	/// </summary>
	public class ReceiveCard
	{
		public int PortIndex { get; set; }

		public int ConnectedIndex { get; set; }
	}
}
