/*
 * Device login and account contract: Connect and ConnectAsync yield a ConnectResult subtype, while
 * the user-info and password calls report through a gateway callback or a ResultData task.
 */
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 设备登录与账号
	/// </summary>
	public interface IAuthRepository
	{
		/// <summary>
		/// The defaults mean a first attempt needs only autoLogin and password, with username
		/// "admin".
		/// </summary>
		ConnectResult Connect(bool autoLogin, string password, string username = "admin", bool isRetry = false, int retryCount = 0);

		Task<ConnectResult> ConnectAsync(bool autoLogin, string password, string username = "admin", bool isRetry = false, int retryCount = 0);

		void GetScreenUserInfo(GatewayProtocolCallBack<ScreenUserInfo> callback);

		void ModifyScreenUserInfo(GatewayProtocolCallBack<object> callback, ScreenInfo screenInfo);

		void ChangePwd(GatewayProtocolCallBack<object> callBack, ChangePwdReqData reqData);

		Task<ResultData<object>> ChangePwdAsync(ChangePwdReqData reqData);

		void DisConnect();
	}
}
