namespace brireria.Core.Device.Control.DisplayEcho.Model
{
	/// <summary>
	/// 画面回显状态与配置（调用方未读取其中的项）
	/// </summary>
	public class DisplayEchoStateAndConfigData
	{
	}
}
