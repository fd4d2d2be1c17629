namespace Brireria.Core.Device.WebSocketChannel.Model.Sending
{
	/// <summary>
	/// 发送网口状态（device_out_port_net 的 data 为其列表）；Index 从 0 起
	/// </summary>
	public class PortInfo
	{
		public int Index { get; set; }

		/// <summary>
		/// 网口连接是否异常
		/// </summary>
		public bool IsAbnormality { get; set; }
	}
}
