/*
 * Describes cloud API calls that take a resource path instead of a URL, with one method per HTTP
 * verb and the same optional arguments for each. In CloudApisRequest, parameters become a query
 * string or the calrano body field depending on login state, headers are merged over built-in
 * defaults, and a null timeout means 15 seconds.
 */
using Brireria.Base.Network.Http.Interface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.CloudPlatform;

/// <summary>
/// 门户 API 请求：调用方只传资源路径，由实现把路径组装成真实 HTTP 请求。
/// </summary>
public interface ICloudApisRequest
{
    /// <summary>
    /// GET；resourcePath 如 "subscribe/index/search"
    /// </summary>
    Task<HttpResponseData<T?>> GetAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// In CloudApisRequest, a node failure or an exception returns status 512 instead of throwing;
    /// only cancellation is thrown.
    /// </summary>
    Task<HttpResponseData<T?>> PostAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    Task<HttpResponseData<T?>> PutAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    Task<HttpResponseData<T?>> DeleteAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}
