/*
 * Immutable login success result: the constructor stores serial, user name, token, password,
 * auto-login flag, firmware version and capability set, all exposed as get-only properties.
 */
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 登录成功，带回版本与能力集
	/// </summary>
	public class ConnectSuccess : ConnectResult
	{
		/// <summary>
		/// Arguments are stored as given, with no null checks.
		/// </summary>
		public ConnectSuccess(string sn, string userName, string token, string password, bool autoLogin,
			FirmwareVersionInfo versionInfo, SupportedFunctionConfig sfConfig)
		{
			Sn = sn;
			UserName = userName;
			Token = token;
			Password = password;
			AutoLogin = autoLogin;
			VersionInfo = versionInfo;
			SFConfig = sfConfig;
		}

		public string Sn { get; }
		public string UserName { get; }
		public string Token { get; }
		public string Password { get; }
		public bool AutoLogin { get; }
		public FirmwareVersionInfo VersionInfo { get; }
		public SupportedFunctionConfig SFConfig { get; }
	}
}
