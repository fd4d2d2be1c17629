namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 获取版本失败
	/// </summary>
	public class GetVersionFail : ConnectResult
	{
	}
}
