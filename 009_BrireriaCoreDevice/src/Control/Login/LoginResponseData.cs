namespace brireria.Core.Device.Control.Login
{
	/// <summary>
	/// 登录回应：logined 与 validition 都为 true 才算登录成功
	/// </summary>
	public class LoginResponseData
	{
		/// <summary>
		/// 是否已登录
		/// </summary>
		public bool logined { get; set; }

		/// <summary>
		/// 账号密码是否校验通过
		/// </summary>
		public bool validition { get; set; }

		public string token { get; set; }

		/// <summary>
		/// 校验失败时设备给出的错误码
		/// </summary>
		public int errorCode { get; set; }

		/// <summary>
		/// 防爆登录：连续失败后需等待的秒数，0 为无需等待
		/// </summary>
		public int waitingTime { get; set; }
	}
}
