/*
 * Login request body; the constructor copies each argument into the like-named property, and
 * public setters allow later changes.
 */
namespace brireria.Core.Device.Control.Login
{
	/// <summary>
	/// POST /terminal/core/v1/login 的请求体
	/// </summary>
	public class LoginRequestData
	{
		public LoginRequestData(string sn, string username, string password, int loginType, Source source, string userKey, string pcName)
		{
			this.sn = sn;
			this.username = username;
			this.password = password;
			this.loginType = loginType;
			this.source = source;
			this.userKey = userKey;
			this.pcName = pcName;
		}

		public string sn { get; set; }
		public string username { get; set; }
		public string password { get; set; }
		public int loginType { get; set; }
		/// <summary>
		/// This Source is the login class in this namespace, not the CommonModel enum.
		/// </summary>
		public Source source { get; set; }
		public string userKey { get; set; }
		public string pcName { get; set; }
	}
}
