namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 登录结果，具体结果为其子类
	/// </summary>
	public abstract class ConnectResult
	{
	}
}
