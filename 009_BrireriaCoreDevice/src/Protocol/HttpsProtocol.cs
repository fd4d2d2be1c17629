/*
 * Sends requests to full URLs through one shared client and returns the client's HttpResponseData
 * unchanged instead of converting it to ResultData. A default Accept header asks for JSON on every
 * request, and timeouts come only from the per-call argument, since the client's own timeout is
 * infinite.
 */
using Brireria.Base.Network.Http;
using Brireria.Base.Network.Http.Interface;
using System.Net.Http.Headers;

namespace brireria.Core.Device.Protocol
{
	/// <summary>
	/// 按完整 URL 发请求的通用 HTTP(S) 协议（节点列表、OTA 地址、文件下载）
	/// </summary>
	public class HttpsProtocol
	{
		public static HttpsProtocol Instance { get; } = new HttpsProtocol();

		private readonly IHttpClient _httpClient;

		private HttpsProtocol()
		{
			// UseProxy is off, so requests bypass any system proxy.
			var httpClient = new HttpClient(new HttpClientHandler { UseProxy = false })
			{
				Timeout = Timeout.InfiniteTimeSpan,
				DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
			};
			_httpClient = new NetHttpClient(httpClient);
		}

		public Task<HttpResponseData<T>> GetAsyncTask<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameters, TimeSpan? timeout = null)
		{
			return _httpClient.Get<T>(url, headers, parameters, null, timeout);
		}

		public Task<HttpResponseData<T>> PostAsyncTask<T>(string url, Dictionary<string, string> headers, object content, TimeSpan? timeout = null)
		{
			return _httpClient.Post<T>(url, headers, null, content, timeout);
		}

		public HttpResponseData<T> Get<T>(string url, Dictionary<string, string> headers = null, Dictionary<string, string> parameters = null, TimeSpan? timeout = null)
		{
			// The request runs on the thread pool, so the blocking wait does not need the calling
			// thread to be free.
			return Task.Run(() => GetAsyncTask<T>(url, headers, parameters, timeout)).GetAwaiter().GetResult();
		}

		public void GetAsync<T>(HttpResponseCallback<T> callback, string url, Dictionary<string, string> headers, Dictionary<string, string> parameters, object content, TimeSpan? timeout = null)
		{
			// A null header dictionary is replaced with an empty one here; the other methods pass
			// headers through as given.
			_httpClient.GetAsync(url, headers ?? new Dictionary<string, string>(), parameters, content, callback, timeout);
		}

		public void DownloadAsync<T>(HttpResponseCallback<T> callback, string url, Dictionary<string, string> headers, string localPath, string remotePath = "",
			HttpProgressCallback progressCallback = null, TimeSpan? timeout = null, CancellationToken? cancellationToken = null)
		{
			// Without a progress callback a no-op delegate is supplied, so the client always gets
			// a non-null delegate.
			_httpClient.DownloadAsync(url, headers, localPath, remotePath, progressCallback ?? ((_, _) => { }), callback, timeout, cancellationToken);
		}
	}
}
