namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 正在登录中；AutoLoginResult 不为 null 时为进行中的自动登录
	/// </summary>
	public class Connecting : ConnectResult
	{
		public Task<ConnectResult> AutoLoginResult { get; set; }
	}
}
