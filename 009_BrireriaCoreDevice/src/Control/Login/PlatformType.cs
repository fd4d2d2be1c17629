namespace brireria.Core.Device.Control.Login
{
	/// <summary>
	/// 登录来源平台
	/// </summary>
	public enum PlatformType
	{
		WPF = 1,
	}
}
