namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// 自定义输出分辨率（调用方未读取其中的项）
	/// </summary>
	public class CustomResolution
	{
	}
}
