/*
 * Sends HTTP requests to a device's gateway and turns each reply into a ResultData. Every verb
 * goes through the Task methods, which read the body as a JToken and hand it to ToResult. The
 * blocking methods run those tasks on the thread pool and wait for them. The callback methods pass
 * the task to Callback, which delivers the result on the context that started the call. One
 * client, built in the private constructor, serves every device; the address and token come from
 * the DeviceModel on each request.
 */
using Brireria.Base.Log;
using Brireria.Base.Network.Http;
using Brireria.Base.Network.Http.Interface;
using brireria.Core.Device.Model.Constant;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brireria.Core.Device.Protocol
{
	/// <summary>
	/// 设备网关（/terminal/...）的 HTTP 客户端。请求发往 DeviceModel 的网关地址
	/// http://{IpAddress}:{TerminalEntrancePortHttps}，带上设备的 token 头。
	/// 2xx 回应的正文按 T 解析为 Data，Code 为 0；其余回应的 Code 为 HTTP 状态码；
	/// 连接失败或超时为 ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR。
	/// 设备上的文件按其路径直接在网关根地址下读取。
	/// </summary>
	public class GatewayProtocol
	{
		private const string TokenHeader = "token";

		public static GatewayProtocol Instance { get; } = new GatewayProtocol();

		private readonly IHttpClient _httpClient;

		private GatewayProtocol()
		{
			// UseProxy is off, so requests go straight to the device address instead of through
			// any system proxy.
			var httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
			{
				// 超时由每次调用传入的 timeout 控制
				Timeout = Timeout.InfiniteTimeSpan
			};
			_httpClient = new NetHttpClient(httpClient);
		}

		#region Task

		public async Task<ResultData<T>> GetTask<T>(DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, TimeSpan? timeout = null)
		{
			// Reading the body as JToken leaves typing to ToResult, which converts only 2xx
			// replies into T and keeps the raw text for every outcome.
			var response = await _httpClient.Get<JToken>(deviceModel.BaseUrl + path, Headers(deviceModel), parameters, null, timeout).ConfigureAwait(false);
			return ToResult<T>(deviceModel, response);
		}

		public async Task<ResultData<T>> PostTask<T>(DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, object content = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
		{
			var response = await _httpClient.Post<JToken>(deviceModel.BaseUrl + path, Headers(deviceModel), parameters, content, timeout, cancellationToken).ConfigureAwait(false);
			return ToResult<T>(deviceModel, response);
		}

		public async Task<ResultData<T>> PutTask<T>(DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, object content = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
		{
			var response = await _httpClient.Put<JToken>(deviceModel.BaseUrl + path, Headers(deviceModel), parameters, content, timeout, cancellationToken).ConfigureAwait(false);
			return ToResult<T>(deviceModel, response);
		}

		#endregion

		#region 同步

		public ResultData<T> Get<T>(DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, TimeSpan? timeout = null)
		{
			// Task.Run starts the request on the thread pool, so none of its continuations need
			// the calling thread, which blocks until the result is ready.
			return Task.Run(() => GetTask<T>(deviceModel, path, parameters, timeout)).GetAwaiter().GetResult();
		}

		public ResultData<T> Post<T>(DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, object content = null, TimeSpan? timeout = null)
		{
			return Task.Run(() => PostTask<T>(deviceModel, path, parameters, content, timeout)).GetAwaiter().GetResult();
		}

		#endregion

		#region 回调

		public void GetAsync<T>(GatewayProtocolCallBack<T> callBack, DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, TimeSpan? timeout = null)
		{
			Callback(GetTask<T>(deviceModel, path, parameters, timeout), callBack);
		}

		public void PostAsync<T>(GatewayProtocolCallBack<T> callBack, DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, object content = null, TimeSpan? timeout = null)
		{
			Callback(PostTask<T>(deviceModel, path, parameters, content, timeout), callBack);
		}

		/// <summary>The request body is content; callers that name it body pass it there instead.</summary>
		public void PutAsync<T>(GatewayProtocolCallBack<T> callBack, DeviceModel deviceModel, string path, Dictionary<string, string> parameters = null, object content = null, TimeSpan? timeout = null, object body = null)
		{
			Callback(PutTask<T>(deviceModel, path, parameters, content ?? body, timeout), callBack);
		}

		/// <summary>
		/// 上传本地文件到设备的 remotePath（网关按 targetDir / fileName 存放）
		/// </summary>
		public void UploadAsync(GatewayProtocolCallBack<GatewayFilePath> callBack, DeviceModel deviceModel, string path, string localPath, string remotePath,
			HttpProgressCallback progressCallback, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
		{
			var task = _httpClient.Upload<JToken>(deviceModel.BaseUrl + path, Headers(deviceModel), localPath, remotePath,
				progressCallback ?? ((_, _) => { }), timeout, cancellationToken);
			// If the upload task faulted, t.Result throws inside this continuation, and Callback
			// reports that as an error result with the original exception's message.
			Callback(task.ContinueWith(t => ToResult<GatewayFilePath>(deviceModel, t.Result), TaskContinuationOptions.ExecuteSynchronously), callBack);
		}

		/// <summary>
		/// 下载设备上的文件到 localPath；成功时 Data 为 localPath
		/// </summary>
		public void DownloadAsync(GatewayProtocolCallBack<string> callBack, DeviceModel deviceModel, string localPath, string remotePath,
			HttpProgressCallback progressCallback, CancellationToken cancellationToken = default, TimeSpan? timeout = null)
		{
			// The device file is addressed by remotePath under the gateway base address, so no
			// request path is added here.
			var task = _httpClient.Download<JToken>(deviceModel.BaseUrl, Headers(deviceModel), localPath, remotePath,
				progressCallback ?? ((_, _) => { }), timeout, cancellationToken);
			Callback(task.ContinueWith(t =>
			{
				var result = ToResult<string>(deviceModel, t.Result);
				if (result.IsSuccess)
				{
					// On success Data holds localPath, the saved file location, instead of the
					// parsed body; failures keep the default Data.
					result.Data = localPath;
				}
				return result;
			}, TaskContinuationOptions.ExecuteSynchronously), callBack);
		}

		/// <summary>
		/// 读取设备上的文件内容；失败时回调 null
		/// </summary>
		public void DownloadBytesAsync(DeviceModel deviceModel, string remotePath, Action<byte[]> action)
		{
			// A faulted or canceled download gives action null. This method does not go through
			// Callback, so action runs wherever the continuation runs, and exceptions it throws
			// are not logged here.
			_httpClient.DownloadBytes(deviceModel.BaseUrl, Headers(deviceModel), remotePath)
				.ContinueWith(t => action?.Invoke(t.IsCompletedSuccessfully ? t.Result : null));
		}

		#endregion

		private static Dictionary<string, string> Headers(DeviceModel deviceModel)
		{
			// The dictionary is built anew for each request, so a token changed on the DeviceModel
			// takes effect on the next call; an empty token sends no header.
			var headers = new Dictionary<string, string>();
			if (!string.IsNullOrEmpty(deviceModel.Token))
			{
				headers[TokenHeader] = deviceModel.Token;
			}
			return headers;
		}

		/// <summary>
		/// 回调在发起请求的上下文中执行（UI 线程发起的在 UI 线程回调，可直接关窗口、显示结果）；没有同步上下文时在线程池执行
		/// </summary>
		private static void Callback<T>(Task<ResultData<T>> task, GatewayProtocolCallBack<T> callBack)
		{
			// The scheduler is chosen when Callback is called, not when the task finishes, which
			// is why every callback method calls Callback synchronously on the caller's thread
			// right after starting the request.
			var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
			task.ContinueWith(t =>
			{
				try
				{
					// A faulted or canceled task becomes an error carrying StatusCodesError; a
					// canceled task has no exception, so its message is null.
					callBack?.Invoke(t.IsCompletedSuccessfully
						? t.Result
						: ResultData<T>.Error(StatusCodesError, t.Exception?.GetBaseException().Message));
				}
				catch (Exception e)
				{
					// Callback exceptions are logged and not rethrown, so nothing escapes the
					// continuation.
					NLogHelper.LogError(LogModuleType.Device, "网关请求回调异常", e);
				}
			}, scheduler);
		}

		private static ResultData<T> ToResult<T>(DeviceModel deviceModel, HttpResponseData<JToken> response)
		{
			// raw is the compact JSON of the body, or null when there is no body, and it is
			// attached to every result, including successes.
			var raw = response.Data?.ToString(Formatting.None);
			if (response.Code >= 200 && response.Code < 300)
			{
				var data = default(T);
				// An empty or JSON-null body still counts as success, with Data left as
				// default(T).
				if (response.Data != null && response.Data.Type != JTokenType.Null)
				{
					try
					{
						data = response.Data.ToObject<T>();
					}
					catch (Exception e)
					{
						NLogHelper.LogError(LogModuleType.Device, $"{deviceModel.Sn} 网关回应解析失败 {raw}", e);
						// A 2xx reply whose body does not convert to T is reported as
						// StatusCodesError, with the conversion message and the raw body.
						return new ResultData<T>(StatusCodesError, default, e.Message, raw, raw) { Sn = deviceModel.Sn };
					}
				}
				return new ResultData<T>(0, data, null, null, raw) { Sn = deviceModel.Sn };
			}

			// Transport failures that the client reports as HttpExceptionCode or
			// TaskCanceledExceptionCode become one network error code; any other status passes
			// through unchanged, so a 404 stays 404.
			var code = response.Code is IHttpClient.HttpExceptionCode or IHttpClient.TaskCanceledExceptionCode
				? (int)ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR
				: response.Code;
			var message = response.Message?.ToString();
			// The message is the client's Message when one is present and otherwise the raw body:
			// a 500 with no Message and the body {"err":1} gets {"err":1} as its message.
			return new ResultData<T>(code, default, string.IsNullOrEmpty(message) ? raw : message, raw ?? message, raw) { Sn = deviceModel.Sn };
		}

		/// <summary>
		/// This code is used for both conversion failures and faulted tasks. It is the HTTP
		/// client's catch-all value.
		/// </summary>
		private const int StatusCodesError = IHttpClient.OtherCode;
	}
}
