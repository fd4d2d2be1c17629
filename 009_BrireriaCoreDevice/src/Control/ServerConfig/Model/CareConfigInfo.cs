namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 屏老板（云服务）绑定状态（调用方未读取其中的项）
	/// </summary>
	public class CareConfigInfo
	{
	}
}
