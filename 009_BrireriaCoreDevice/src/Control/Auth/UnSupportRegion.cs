namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 设备不支持当前语言所在区域
	/// </summary>
	public class UnSupportRegion : ConnectResult
	{
	}
}
