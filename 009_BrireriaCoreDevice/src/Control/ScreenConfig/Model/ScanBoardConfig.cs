namespace Brireria.Core.Device.Control.ScreenConfig.Model
{
	/// <summary>
	/// 接收卡的配屏文件信息（调用方未读取其中的项）
	/// </summary>
	public class ScanBoardConfig
	{
	}
}
