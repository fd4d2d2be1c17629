/*
 * Adapts an IHttpClient to IHttpsProtocol. Each verb rejects a blank URL with an already completed
 * 400 error response, throws at once if the token is already canceled, and then forwards the call
 * to the client. Every instance made through CreateDefault shares a single lazily built client,
 * which uses no proxy, has no client-level timeout and sends a JSON Accept header. Instances built
 * with the constructor use whatever client they are given. Get and Delete attach cancellation with
 * WaitAsync, while Post and Put pass the token to the client.
 */
using Brireria.Base.Network.Http;
using Brireria.Base.Network.Http.Interface;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.CloudPlatform;

/// <summary>
/// 通用的 HTTP(S) 调用协议封装：把 IHttpClient 收口成 Get/Post/Put/Delete 四个方法。
/// 业务模块通过这个类发请求。
/// </summary>
public sealed class HttpsProtocol : IHttpsProtocol
{
    /// <summary>
    /// ExecutionAndPublication builds the client at most once, even when several threads call
    /// CreateDefault at the same time, and every later CreateDefault reuses it.
    /// </summary>
    private static readonly Lazy<IHttpClient> DefaultHttpClient =
        new(CreateDefaultHttpClient, LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly IHttpClient _httpClient;

    public HttpsProtocol(IHttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// 默认构造：使用进程级共享的 HttpClient（连接池 / socket / DNS 复用），无需调用方 using。
    /// </summary>
    public static HttpsProtocol CreateDefault() => new(DefaultHttpClient.Value);

    /// <summary>
    /// 进程级共享 HttpClient（不走代理，默认接收 JSON）。
    /// 外部需要自定义 client 时仍可使用需要传 IHttpClient 的构造函数并自行 Dispose。
    /// </summary>
    private static IHttpClient CreateDefaultHttpClient()
    {
        var handler = new HttpClientHandler
        {
            UseProxy = false,
        };

        // An infinite client timeout leaves the per-call timeout argument as the only limit;
        // without it, the built-in HttpClient default would also cut requests short.
        var httpClient = new System.Net.Http.HttpClient(handler)
        {
            // 超时由每次调用传入的 timeout 控制
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders =
            {
                Connection = { "keep-alive" },
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };

        return new NetHttpClient(httpClient);
    }

    public Task<HttpResponseData<T?>> GetAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // The URL check runs before the cancellation check, so a blank URL returns a 400 response
        // even when the token is already canceled.
        var errorTask = VerifyUrl<T>(url);
        if (errorTask != null) return errorTask;

        // This throws synchronously rather than returning a faulted task, so callers that invoke
        // the method outside a try will not catch it.
        cancellationToken.ThrowIfCancellationRequested();
        // WaitAsync ends the returned task with cancellation when the token fires; the token
        // itself is not passed to the client here.
        return _httpClient.Get<T>(url, headers, parameters, content, timeout).WaitAsync(cancellationToken);
    }

    public Task<HttpResponseData<T?>> PostAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var errorTask = VerifyUrl<T>(url);
        if (errorTask != null) return errorTask;

        cancellationToken.ThrowIfCancellationRequested();
        // Unlike Get and Delete, the token goes straight to the client.
        return _httpClient.Post<T>(url, headers, parameters, content, timeout, cancellationToken);
    }

    public Task<HttpResponseData<T?>> PutAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var errorTask = VerifyUrl<T>(url);
        if (errorTask != null) return errorTask;

        cancellationToken.ThrowIfCancellationRequested();
        return _httpClient.Put<T>(url, headers, parameters, content, timeout, cancellationToken);
    }

    public Task<HttpResponseData<T?>> DeleteAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var errorTask = VerifyUrl<T>(url);
        if (errorTask != null) return errorTask;

        cancellationToken.ThrowIfCancellationRequested();
        return _httpClient.Delete<T>(url, headers, parameters, content, timeout).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null to mean the URL may be used; a non-null result is a finished task that the
    /// caller returns as is.
    /// </summary>
    private static Task<HttpResponseData<T?>>? VerifyUrl<T>(string url)
    {
        return string.IsNullOrWhiteSpace(url)
            ? Task.FromResult(HttpResponseData<T?>.Error((ushort)HttpStatusCode.BadRequest, "resourcePath is null"))
            : null;
    }
}
