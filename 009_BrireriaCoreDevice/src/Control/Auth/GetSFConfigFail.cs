namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 获取能力集失败
	/// </summary>
	public class GetSFConfigFail : ConnectResult
	{
	}
}
