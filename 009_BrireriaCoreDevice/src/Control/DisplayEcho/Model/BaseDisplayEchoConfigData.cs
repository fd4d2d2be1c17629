namespace brireria.Core.Device.Control.DisplayEcho.Model
{
	/// <summary>
	/// 开始画面回显的配置（调用方未读取其中的项）
	/// </summary>
	public class BaseDisplayEchoConfigData
	{
	}
}
