/*
 * Describes the URL-level HTTP layer that CloudApisRequest calls after it has resolved a full URL
 * and headers. Each verb takes string-valued parameters; in HttpsProtocol a blank URL returns a
 * 400 error response, and a token canceled before the call throws.
 */
using Brireria.Base.Network.Http.Interface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.CloudPlatform;

/// <summary>
/// 通用的 HTTPS 协议层：业务模块通过这层调用 HTTP 接口，
/// 由 Get/Post/Put/Delete 统一处理。
/// </summary>
public interface IHttpsProtocol
{
    /// <summary>
    /// Headers and content are non-nullable here, unlike in ICloudApisRequest, so callers must
    /// supply both.
    /// </summary>
    Task<HttpResponseData<T?>> GetAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    Task<HttpResponseData<T?>> PostAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    Task<HttpResponseData<T?>> PutAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    Task<HttpResponseData<T?>> DeleteAsync<T>(
        string url,
        Dictionary<string, string> headers,
        Dictionary<string, string>? parameters,
        object content,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}
