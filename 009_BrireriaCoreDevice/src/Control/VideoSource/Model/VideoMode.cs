namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 视频模式（调用方未读取其中的项）
	/// </summary>
	public class VideoMode
	{
	}
}
