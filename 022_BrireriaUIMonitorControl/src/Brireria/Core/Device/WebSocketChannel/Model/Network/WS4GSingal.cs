namespace Brireria.Core.Device.WebSocketChannel.Model.Network
{
	/// <summary>
	/// 4G 信号强度推送（device_net_mobile_level 的 data），Value 取 SignalType 的值
	/// </summary>
	public class WS4GSingal
	{
		public int Value { get; set; }

		public enum SignalType
		{
			NoSignal = 0,
			Signal1,
			Signal2,
			Signal3,
			Signal4,
			Signal5,
			Sinagl6,
		}
	}
}
