namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 账号或密码错误，ErrorCode 为设备给出的错误码
	/// </summary>
	public class PasswordFail : ConnectResult
	{
		public int ErrorCode { get; set; }
	}
}
