namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 账号已在别处登录
	/// </summary>
	public class Logined : ConnectResult
	{
	}
}
