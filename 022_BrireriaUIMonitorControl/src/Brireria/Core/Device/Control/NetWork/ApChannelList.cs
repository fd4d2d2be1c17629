namespace brireria.Core.Device.Control.NetWork
{
	/// <summary>
	/// 设备支持的 AP 信道。AutoChannel 为“自动”时设备选用的信道。
	/// </summary>
	public class ApChannelList
	{
		public int AutoChannel { get; set; }

		public List<ApChannelInfo> Result { get; set; } = new List<ApChannelInfo>();
	}
}
