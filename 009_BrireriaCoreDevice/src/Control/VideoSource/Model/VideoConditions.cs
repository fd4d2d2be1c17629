namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 视频源切换策略（调用方未读取其中的项）
	/// </summary>
	public class VideoConditions
	{
	}
}
