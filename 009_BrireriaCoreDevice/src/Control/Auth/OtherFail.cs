namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 其他失败，ErrorCode 为请求的错误码
	/// </summary>
	public class OtherFail : ConnectResult
	{
		public int ErrorCode { get; set; }
	}
}
