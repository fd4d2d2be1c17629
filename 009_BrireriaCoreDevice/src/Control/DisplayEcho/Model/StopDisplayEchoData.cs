namespace brireria.Core.Device.Control.DisplayEcho.Model
{
	/// <summary>
	/// 停止画面回显的参数（调用方未读取其中的项）
	/// </summary>
	public class StopDisplayEchoData
	{
	}
}
