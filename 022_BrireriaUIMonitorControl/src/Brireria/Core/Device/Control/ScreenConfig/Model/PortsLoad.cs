namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 各网口带载（WebSocket monitor_led_ports_load_info 推送的 data，演示设备也由端口带载请求的回应读取）
	/// </summary>
	public class PortsLoad
	{
		public List<PortLoadInfo> portsLoadInfo { get; set; } = new List<PortLoadInfo>();
	}
}
