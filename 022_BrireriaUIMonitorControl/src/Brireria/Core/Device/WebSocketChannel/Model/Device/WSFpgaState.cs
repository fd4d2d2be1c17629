namespace Brireria.Core.Device.WebSocketChannel.Model.Device
{
	/// <summary>
	/// FPGA 加载状态推送（monitor_fpga_state），State 为 true 表示正常
	/// </summary>
	public class WSFpgaState
	{
		public bool State { get; set; }
	}
}
