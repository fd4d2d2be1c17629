namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 接收卡自定义分辨率（调用方未读取其中的项）
	/// </summary>
	public class RecCustomResolution
	{
	}
}
