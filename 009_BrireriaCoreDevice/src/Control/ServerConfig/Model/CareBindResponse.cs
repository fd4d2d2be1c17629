namespace Brireria.Core.Device.Control.ServerConfig.Model
{
	/// <summary>
	/// 屏老板绑定结果（调用方未读取其中的项）
	/// </summary>
	public class CareBindResponse
	{
	}
}
