namespace brireria.Core.Device.Model.Constant
{
	/// <summary>
	/// 设备请求的本地错误码
	/// </summary>
	public enum ErrorCode
	{
		/// <summary>
		/// 网关没有回应（连接失败或超时）
		/// </summary>
		SDK_LOGIN_FAIL_NETWORK_ERROR = -1001,
	}
}
