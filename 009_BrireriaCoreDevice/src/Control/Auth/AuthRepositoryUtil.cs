/*
 * Shared login helpers: one turns a failed login response into a ConnectResult subtype and returns
 * whatever the caller's callback makes of it; the other fetches the capability set only when
 * version info exists.
 */
using brireria.Core.Device.Control.Login;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 登录流程的公共处理
	/// </summary>
	internal static class AuthRepositoryUtil
	{
		/// <summary>
		/// 把失败的登录回应转为结果：无回应为 OtherFail（请求错误码）；需等待为 ExplosionProofLogin；
		/// 校验未通过为 PasswordFail；校验通过却未登录为 Logined（账号已在别处登录）。
		/// </summary>
		internal static ConnectResult HandleLoginFailure(ResultData<LoginResponseData> resultDataLogin, Func<ConnectResult, ConnectResult> onConnectResult)
		{
			// A failed request is treated like an empty body, so both end as OtherFail with the
			// request code.
			var data = resultDataLogin.IsSuccess ? resultDataLogin.Data : null;
			if (data == null)
			{
				return onConnectResult(new OtherFail { ErrorCode = resultDataLogin.Code });
			}
			// Checked before validition, so a throttled reply becomes ExplosionProofLogin even if
			// validation also failed.
			if (data.waitingTime > 0)
			{
				return onConnectResult(new ExplosionProofLogin { WaitingTime = data.waitingTime });
			}
			if (!data.validition)
			{
				return onConnectResult(new PasswordFail { ErrorCode = data.errorCode });
			}
			return onConnectResult(new Logined());
		}

		/// <summary>
		/// 有版本信息时才读取能力集
		/// </summary>
		internal static SupportedFunctionConfig GetSupportFunConfig(FirmwareVersionInfo versionInfo, Func<SupportedFunctionConfig> getSupportFunConfig)
		{
			return versionInfo == null ? null : getSupportFunConfig();
		}
	}
}
