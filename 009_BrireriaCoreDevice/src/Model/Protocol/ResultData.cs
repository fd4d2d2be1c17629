/*
 * Wraps a device request's outcome in one shape shared by callbacks and tasks. Success depends
 * only on Code being zero, and the factories differ in which text fields they fill.
 */
namespace brireria.Core.Device.Model.Protocol
{
	/// <summary>
	/// 设备请求结果。Code 为 0 表示成功；网关回了 HTTP 错误时为 HTTP 状态码，
	/// 没有回应时为 ErrorCode 中的网络错误码。
	/// </summary>
	public class ResultData<T>
	{
		public ResultData(int code, T data, string message = null, string originalMessage = null, string originalData = null)
		{
			Code = code;
			Data = data;
			Message = message;
			OriginalMessage = originalMessage;
			OriginalData = originalData;
		}

		public int Code { get; set; }

		public T Data { get; set; }

		public string Message { get; set; }

		/// <summary>
		/// 网关回应的原始错误内容
		/// </summary>
		public string OriginalMessage { get; set; }

		/// <summary>
		/// 网关回应的原始数据
		/// </summary>
		public string OriginalData { get; set; }

		/// <summary>
		/// 请求的设备序列号
		/// </summary>
		public string Sn { get; set; }

		/// <summary>
		/// Data is not consulted, so a success may carry default Data and a failure built by
		/// Create(code, data, message) may still carry data.
		/// </summary>
		public bool IsSuccess => Code == 0;

		public static ResultData<T> Success(T data = default, string sn = null)
		{
			// Sn is set only here; every other construction path leaves it null.
			return new ResultData<T>(0, data) { Sn = sn };
		}

		/// <summary>
		/// 失败结果：message 也是读取方（如发布任务的失败原因）所读的 OriginalMessage
		/// </summary>
		public static ResultData<T> Error(int code, string message = null)
		{
			return new ResultData<T>(code, default, message, message);
		}

		/// <summary>
		/// Same as Error but with the message required; both copy it into OriginalMessage.
		/// </summary>
		public static ResultData<T> Create(int code, string message)
		{
			return new ResultData<T>(code, default, message, message);
		}

		/// <summary>
		/// Unlike the other factories, this leaves OriginalMessage null. Passing code 0 here still
		/// yields a success.
		/// </summary>
		public static ResultData<T> Create(int code, T data, string message)
		{
			return new ResultData<T>(code, data, message);
		}
	}
}
