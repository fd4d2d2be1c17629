/*
 * Logs in to a gateway device over its HTTP-style protocol, then checks its firmware version,
 * supported regions and function config, and reports the outcome as a ConnectResult subtype.
 * Connect and ConnectAsync follow the same flow: login, store the token, fetch version info, check
 * the region, fetch the function config. Both share the _isConnecting flag, so that an overlapping
 * login is answered with Connecting. The remaining methods send single requests for screen user
 * info and password changes, and DisConnect only resets the locally stored login state.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Control.Login;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Protocol;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace brireria.Core.Device.Control.Auth
{
	internal class GatewayAuthRespository : BaseRepository, IAuthRepository
	{
		/// <summary>
		/// Retry cap for network-error login failures. Counting starts at 0, so a chain started
		/// with isRetry true can make up to four login attempts (retryCount 0, 1, 2, 3).
		/// </summary>
		private const int MAX_RETRY_COUNT = 3;

		public GatewayAuthRespository(Model.Device.DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// Returns Data without checking IsSuccess, so a failed request can yield null; Connect
		/// turns that null into GetVersionFail.
		/// </summary>
		private FirmwareVersionInfo GetVersion()
		{
			var resultData = GatewayProtocol.Instance.Get<FirmwareVersionInfo>(this.DeviceModel,
				"/terminal/core/v1/version");
			return resultData.Data;
		}

		private SupportedFunctionConfig GetSupportFunConfig()
		{
			var resultData = GatewayProtocol.Instance.Get<SupportedFunctionConfig>(this.DeviceModel,
						"/terminal/core/v1/support/function/config");
			return resultData.Data;
		}

		/// <summary>
		/// Every exit after the flag is set goes through here, so the flag is cleared before the
		/// result is returned. It is also passed to AuthRepositoryUtil.HandleLoginFailure as the
		/// callback that builds failure results.
		/// </summary>
		ConnectResult OnConnectResult(ConnectResult connectResult)
		{
			_isConnecting = false;
			return connectResult;
		}
		/// <summary>
		/// Set while a login is in progress; a plain bool with no locking.
		/// </summary>
		private bool _isConnecting = false;
		/// <summary>
		/// Blocking login. Retries happen only when the caller passes isRetry true and the failure
		/// code is SDK_LOGIN_FAIL_NETWORK_ERROR. Any other failure returns at once through
		/// HandleLoginFailure.
		/// </summary>
		public ConnectResult Connect(bool autoLogin, string password, string username = "admin", bool isRetry = false, int retryCount = 0)
		{
			// Returns without touching the flag, so the login already running still owns it.
			if (_isConnecting)
			{
				return new Connecting();
			}
			_isConnecting = true;
			var loginData = new LoginRequestData(this.DeviceModel.Sn,username, password, 9,
				new Source()
				{
					type = 0,
					platform = (int)PlatformType.WPF,
					platformVersion = Config.CommonAppConfig.GetLoginVersion()
				}, DeviceIdHelper.UserKey, Environment.MachineName);
			var resultDataLogin =
				GatewayProtocol.Instance.Post<LoginResponseData>(this.DeviceModel, "/terminal/core/v1/login", null,
					loginData);

			// A response counts as a login only if the request succeeded and the device reports
			// both logined and validition as true.
			var loginResponseData = resultDataLogin.IsSuccess ? resultDataLogin.Data : null;
			if (loginResponseData == null || !loginResponseData.logined || !loginResponseData.validition)
			{
				NLogHelper.LogError($"登录设备{DeviceModel.Sn} 登录返回 code:{resultDataLogin.Code} data:{resultDataLogin.OriginalData} msg:{resultDataLogin.OriginalMessage}");

				if (isRetry)
				{
					// 重试模式下，检查错误码是否为 SDK_LOGIN_FAIL_NETWORK_ERROR
					if (resultDataLogin.Code == (int)brireria.Core.Device.Model.Constant.ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR)
					{
						// 判断设备是否离线，离线则停止重试
						if (DeviceManager.Instance.QueryDeviceModelsBySn(DeviceModel.Sn, out var dmCheck) && dmCheck != null)
						{
							// If the device manager already marks this serial number Offline,
							// retrying cannot help, so the chain stops. If the device is not
							// found, retries go on.
							if (dmCheck.Status == DeviceStatus.Offline)
							{
								NLogHelper.LogDebug($"登录设备{DeviceModel.Sn} 设备离线，停止重试");
								return AuthRepositoryUtil.HandleLoginFailure(resultDataLogin, OnConnectResult);
							}
						}
						// 检查重试次数是否达到上限（3次）
						if (retryCount < MAX_RETRY_COUNT)
						{
							NLogHelper.LogDebug($"登录设备{DeviceModel.Sn} 登录失败，重试第{retryCount + 1}次");
							// Must be cleared before recursing, because the recursive call checks
							// the flag and would otherwise return Connecting.
							_isConnecting = false;
							return Connect(autoLogin, password, username, true, retryCount + 1);
						}
						NLogHelper.LogDebug($"登录设备{DeviceModel.Sn} 登录失败，重试次数达到上限:{retryCount}");
						return AuthRepositoryUtil.HandleLoginFailure(resultDataLogin, OnConnectResult);
					}
				}

				return AuthRepositoryUtil.HandleLoginFailure(resultDataLogin, OnConnectResult);
			}

			NLogHelper.LogDebug($"登录设备{DeviceModel.Sn} 登录成功");
			// The token and user name are stored as soon as login succeeds. They stay stored even
			// if a later version, region or config step fails.
			DeviceManager.Instance.UpdateDeviceStatusInfo(
				deviceSn: DeviceModel.Sn,
				deviceUpdateModel: new DeviceUpdateModel(
					token: resultDataLogin.Data.token,
					userName: username));
			try
			{
				var versionInfo = this.GetVersion();
				if (versionInfo == null)
				{
					return OnConnectResult(new GetVersionFail());
				}
				var supportRegionList = versionInfo.SupportRegion;
				if (supportRegionList != null)
				{
					// A null region list skips the check. GLOBAL accepts any region. An empty list
					// matches nothing and gives UnSupportRegion.
					var acceptsAllRegions = supportRegionList.Any(x => x.Region == "GLOBAL");
					if (!acceptsAllRegions)
					{
						var acceptsCurrentRegion = supportRegionList.Any(x => x.Region == Config.LanguageTypeExtension.GetRegion(Config.CommonAppConfig.AppCurrentLanguage));
						if (!acceptsCurrentRegion)
						{
							return OnConnectResult(new UnSupportRegion());
						}
					}
				}
				// The fetch method is handed over as a delegate rather than called here, so
				// AuthRepositoryUtil decides whether to use it.
				var sfConfig = AuthRepositoryUtil.GetSupportFunConfig(versionInfo, this.GetSupportFunConfig);
				if (sfConfig == null)
				{
					return OnConnectResult(new GetSFConfigFail());
				}
				return OnConnectResult(new ConnectSuccess(
					this.DeviceModel.Sn,
					username,
					resultDataLogin.Data.token, password, autoLogin, versionInfo,
					sfConfig));
			}
			catch (Exception e)
			{
				NLogHelper.LogError($"{DeviceModel.Sn} 获取登录数据异常", e);
				// Any exception after login, including from the region lookup, ends as OtherFail
				// with code -1002.
				return OnConnectResult(new OtherFail()
				{
					ErrorCode = -1002,
				});
			}
		}

		/// <summary>
		/// Non-blocking login. Only the outermost call (isRetry false) checks, sets and clears the
		/// flag, so recursive retries run under the caller's flag. A chain started with isRetry
		/// true never touches the flag.
		/// </summary>
		public async Task<ConnectResult> ConnectAsync(bool autoLogin, string password,string username = "admin", bool isRetry = false, int retryCount = 0)
		{
			if (!isRetry && _isConnecting)
			{
				return new Connecting();
			}
			
			if (!isRetry)
			{
				_isConnecting = true;
			}
			
			try
			{
				var loginData = new LoginRequestData(this.DeviceModel.Sn,username, password, 9,
					new Source()
					{
						type = 0,
						platform = (int)PlatformType.WPF,
						platformVersion = Config.CommonAppConfig.GetLoginVersion()
					}, DeviceIdHelper.UserKey, Environment.MachineName);
				
				var resultDataLogin = await GatewayProtocol.Instance.PostTask<LoginResponseData>(this.DeviceModel, "/terminal/core/v1/login", null, loginData);

				var loginResponseData = resultDataLogin.IsSuccess ? resultDataLogin.Data : null;
				if (loginResponseData == null || !loginResponseData.logined || !loginResponseData.validition)
				{
					NLogHelper.LogError($"异步登录设备{DeviceModel.Sn} 登录返回 code:{resultDataLogin.Code} data:{resultDataLogin.OriginalData} msg:{resultDataLogin.OriginalMessage}");

					if (isRetry)
					{
						if (resultDataLogin.Code == (int)brireria.Core.Device.Model.Constant.ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR)
						{
							if (DeviceManager.Instance.QueryDeviceModelsBySn(DeviceModel.Sn, out var dmCheck) && dmCheck != null)
							{
								if (dmCheck.Status == DeviceStatus.Offline)
								{
									NLogHelper.LogDebug($"异步登录设备{DeviceModel.Sn} 设备离线，停止重试");
									return AuthRepositoryUtil.HandleLoginFailure(resultDataLogin, OnConnectResult);
								}
							}
							if (retryCount < MAX_RETRY_COUNT)
							{
								NLogHelper.LogDebug($"异步登录设备{DeviceModel.Sn} 登录失败，重试第{retryCount + 1}次");
								return await ConnectAsync(autoLogin, password, username, true, retryCount + 1);
							}
							NLogHelper.LogDebug($"异步登录设备{DeviceModel.Sn} 登录失败，重试次数达到上限:{retryCount}");
							return AuthRepositoryUtil.HandleLoginFailure(resultDataLogin, OnConnectResult);
						}
					}

					return AuthRepositoryUtil.HandleLoginFailure(resultDataLogin, OnConnectResult);
				}

				NLogHelper.LogDebug($"异步登录设备{DeviceModel.Sn} 登录成功");

				DeviceManager.Instance.UpdateDeviceStatusInfo(
					deviceSn: DeviceModel.Sn,
					deviceUpdateModel: new DeviceUpdateModel(
						token: resultDataLogin.Data.token,
						userName: username));

				// Both requests start before either is awaited, so they run at the same time.
				// Unlike the blocking path, the config is always fetched and version info counts
				// only if IsSuccess.
				var versionTask = GatewayProtocol.Instance.GetTask<FirmwareVersionInfo>(this.DeviceModel, "/terminal/core/v1/version");
				var sfConfigTask = GatewayProtocol.Instance.GetTask<SupportedFunctionConfig>(this.DeviceModel, "/terminal/core/v1/support/function/config");

				// If either task faults, the exception reaches the catch below as OtherFail -1002.
				await Task.WhenAll(versionTask, sfConfigTask);

				var versionResult = await versionTask;
				var versionInfo = versionResult.IsSuccess ? versionResult.Data : null;

				if (versionInfo == null)
				{
					return OnConnectResult(new GetVersionFail());
				}

				var supportRegionList = versionInfo.SupportRegion;
				if (supportRegionList != null)
				{
					var acceptsAllRegions = supportRegionList.Any(x => x.Region == "GLOBAL");
					if (!acceptsAllRegions)
					{
						var acceptsCurrentRegion = supportRegionList.Any(x => x.Region == Config.LanguageTypeExtension.GetRegion(Config.CommonAppConfig.AppCurrentLanguage));
						if (!acceptsCurrentRegion)
						{
							return OnConnectResult(new UnSupportRegion());
						}
					}
				}

				var sfConfigResult = await sfConfigTask;
				// Here the delegate just returns data that has already been fetched. A failed or
				// empty response gives GetSFConfigFail without calling AuthRepositoryUtil.
				var sfConfig = sfConfigResult.IsSuccess && sfConfigResult.Data != null
					? AuthRepositoryUtil.GetSupportFunConfig(versionInfo, () => sfConfigResult.Data)
					: null;

				if (sfConfig == null)
				{
					return OnConnectResult(new GetSFConfigFail());
				}

				return OnConnectResult(new ConnectSuccess(
					this.DeviceModel.Sn,
					username,
					resultDataLogin.Data.token, password, autoLogin, versionInfo,
					sfConfig));
			}
			catch (Exception ex)
			{
				NLogHelper.LogError($"{DeviceModel.Sn} 获取登录数据异常", ex);
				return OnConnectResult(new OtherFail()
				{
					ErrorCode = -1002,
				});
			}
			finally
			{
				// Runs after every return, including those that already went through
				// OnConnectResult. This keeps the flag cleared even when an exception escapes
				// before OnConnectResult.
				if (!isRetry)
				{
					_isConnecting = false;
				}
			}
		}

		public void GetScreenUserInfo(GatewayProtocolCallBack<ScreenUserInfo> callback)
		{
			var req = "/terminal/core/v1/screen/name/address";
			// Callback-based request; the result is given to the callback, not returned.
			GatewayProtocol.Instance.GetAsync(callback, this.DeviceModel,
				req);
		}

		public void ModifyScreenUserInfo(GatewayProtocolCallBack<object> callback, ScreenInfo screenInfo)
		{
			string req = $"/terminal/core/v1/version/userinfo/modify";
			GatewayProtocol.Instance.PutAsync(callback, this.DeviceModel,
					req,
					body: screenInfo);
		}

		public void ChangePwd(GatewayProtocolCallBack<object> callBack, ChangePwdReqData reqData)
		{
			string req = $"/terminal/core/v1/login/account/modify";
			// The request body is reqData; the null argument is passed in the slot between the
			// path and the body.
			GatewayProtocol.Instance.PutAsync(callBack, this.DeviceModel, req, null, reqData);
		}


		/// <summary>
		/// Turns the callback API into a Task that completes when ChangePwd invokes the callback.
		/// TrySetResult ignores a second invocation.
		/// </summary>
		public Task<ResultData<object>> ChangePwdAsync(ChangePwdReqData reqData)
		{
			var tcs = new TaskCompletionSource<ResultData<object>>();
			ChangePwd(
				(resultData) =>
				{
					tcs.TrySetResult(resultData);
				},
				reqData);
			return tcs.Task;
		}


		/// <summary>
		/// 设备断开链接
		/// </summary>
		public void DisConnect()
		{
			// Only updates local state to OnlineNotLogged, with an empty token and isLogin false.
			// No request is sent to the device.
			DeviceManager.Instance.UpdateDeviceStatusInfo(
				deviceSn: DeviceModel.Sn,
				deviceUpdateModel: new DeviceUpdateModel(
					deviceStatus: DeviceStatus.OnlineNotLogged, token: "", isLogin: false));
		}
	}
}
