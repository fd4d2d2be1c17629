namespace brireria.Core.Device.Control.VideoSource.Model
{
	/// <summary>
	/// EDID 配置（按设备给出的内容收发，调用方未读取其中的项）
	/// </summary>
	public class EDIDConfig
	{
	}
}
