/*
 * Turns a resource path and optional parameters into a full cloud HTTP call: it takes a request
 * context from a factory, picks the URL and parameter form by login state, builds headers, and
 * hands the call to an IHttpsProtocol. Each public verb method only supplies a lambda around the
 * matching protocol method. ExecuteAsync takes the context once, so the URL, headers and body
 * parameters of one request all come from the same snapshot. Authenticated calls all go to
 * {PlatformHost}/apis with the path Base64-encoded in a calrano field, while anonymous calls carry
 * the path and query string in the gateway URL. A missing node and any exception other than
 * cancellation come back as status 512 error responses instead of being thrown.
 */
using Config;
using Config.Cloud;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.CloudPlatform;

/// <summary>
/// 把 HttpsProtocol 的「外部传 url」契约，收口成「只传 resourcePath」的薄装饰器。
/// </summary>
public sealed class CloudApisRequest : ICloudApisRequest
{
    /// <summary>
    /// Applied only when a caller passes a null timeout; any explicit value, including zero, is
    /// forwarded unchanged.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    private readonly IHttpsProtocol _httpsProtocol;
    private readonly ICloudRequestContextFactory _contextFactory;

    public CloudApisRequest(
        IHttpsProtocol httpsProtocol,
        ICloudRequestContextFactory? contextFactory = null)
    {
        _httpsProtocol = httpsProtocol ?? throw new ArgumentNullException(nameof(httpsProtocol));
        // Without a factory, every request takes a fresh snapshot of the app's current login and
        // config state.
        _contextFactory = contextFactory ?? new CloudRequestContextFactory();
    }

    /// <summary>
    /// Pairs the process-wide shared protocol client with the live config factory.
    /// </summary>
    public static CloudApisRequest CreateDefault() => new(HttpsProtocol.CreateDefault());

    /// <summary>
    /// 创建绑定到指定平台节点的请求实例：以已登录态固定使用给定的节点地址、Domain 与令牌。
    /// </summary>
    public static CloudApisRequest ForPlatformNode(
        string platformHost,
        string domain,
        string? accessToken = null,
        IHttpsProtocol? httpsProtocol = null)
    {
        if (string.IsNullOrWhiteSpace(platformHost))
        {
            throw new ArgumentException("platformHost is required.", nameof(platformHost));
        }

        // Settings not given as arguments are read once here from current config, and the
        // resulting context is fixed, so this instance never sees later changes to language,
        // version, anonymous domain or the fallback token.
        var fallback = new CloudRequestContextFactory().Create();
        // IsAuthenticated is forced to true, so every request goes to {platformHost}/apis whatever
        // the app's own login state is; a null domain is still sent, as an empty Domain header.
        var context = new CloudRequestContext(
            isAuthenticated: true,
            platformHost: platformHost.Trim(),
            domain: domain ?? string.Empty,
            accessToken: accessToken ?? fallback.AccessToken,
            anonymousDomain: fallback.AnonymousDomain,
            language: fallback.Language,
            versionName: fallback.VersionName,
            versionCode: fallback.VersionCode);

        return new CloudApisRequest(
            httpsProtocol ?? HttpsProtocol.CreateDefault(),
            new FixedCloudRequestContextFactory(context));
    }

    /// <summary>
    /// Null content is replaced by a bare object to satisfy the protocol's non-null content
    /// argument; the other three verbs repeat this exact shape and differ only in method name and
    /// protocol call.
    /// </summary>
    public Task<HttpResponseData<T?>> GetAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(
            resourcePath,
            parameters,
            method: "GET",
            request: (context, url, requestParameters) =>
                _httpsProtocol.GetAsync<T>(
                    url,
                    BuildHeaders(context, headers),
                    requestParameters,
                    content ?? new object(),
                    timeout ?? DefaultTimeout,
                    cancellationToken));

    public Task<HttpResponseData<T?>> PostAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(
            resourcePath,
            parameters,
            method: "POST",
            request: (context, url, requestParameters) =>
                _httpsProtocol.PostAsync<T>(
                    url,
                    BuildHeaders(context, headers),
                    requestParameters,
                    content ?? new object(),
                    timeout ?? DefaultTimeout,
                    cancellationToken));

    public Task<HttpResponseData<T?>> PutAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(
            resourcePath,
            parameters,
            method: "PUT",
            request: (context, url, requestParameters) =>
                _httpsProtocol.PutAsync<T>(
                    url,
                    BuildHeaders(context, headers),
                    requestParameters,
                    content ?? new object(),
                    timeout ?? DefaultTimeout,
                    cancellationToken));

    public Task<HttpResponseData<T?>> DeleteAsync<T>(
        string resourcePath,
        Dictionary<string, string>? headers = null,
        Dictionary<string, object>? parameters = null,
        object? content = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(
            resourcePath,
            parameters,
            method: "DELETE",
            request: (context, url, requestParameters) =>
                _httpsProtocol.DeleteAsync<T>(
                    url,
                    BuildHeaders(context, headers),
                    requestParameters,
                    content ?? new object(),
                    timeout ?? DefaultTimeout,
                    cancellationToken));

    private async Task<HttpResponseData<T?>> ExecuteAsync<T>(
        string resourcePath,
        Dictionary<string, object>? parameters,
        string method,
        Func<CloudRequestContext, string, Dictionary<string, string>?, Task<HttpResponseData<T?>>> request)
    {
        try
        {
            // The factory is called inside the try, so an exception it throws also ends up as a
            // 512 error response below.
            var context = _contextFactory.Create();

            // 网络层只判断请求地址是不是空，不判断用户登录态和节点可用性。
            // 空地址统一映射成未找到节点，业务层再按登录态决定用户态或匿名态处理。
            var url = BuildRequestUrl(context, resourcePath, parameters);
            if (url == null)
            {
                NLogHelper.LogWarn(LogModuleType.Cloud, $"[CloudApisRequest] ContextCaptureFailed method={method} reasonCode=NodeUnavailable");
                // The reason text NodeUnavailable lets callers tell this case apart from the
                // exception case, which also uses 512 but carries an exception type name.
                return HttpResponseData<T?>.Error(512, "NodeUnavailable");
            }

            // Authenticated 才需要在 body 里透传逻辑路径；匿名 URL 已把 resourcePath 放进门户 path。
            var calranoParameters = context.IsAuthenticated ? BuildCalranoParameters(resourcePath, parameters) : null;

            NLogHelper.LogInfo(
                LogModuleType.Cloud,
                $"[CloudApisRequest] ContextCaptured method={method} route={(context.IsAuthenticated ? "Authenticated" : "Anonymous")}");

            // On the authenticated route every call goes to the same {host}/apis URL, so the calrano
            // body field is the only thing that carries the resource path.
            var response = await request(context, url, calranoParameters).ConfigureAwait(false);
            NLogHelper.LogInfo(LogModuleType.Cloud, $"[CloudApisRequest] HttpCompleted method={method} code={response.Code}");
            return response;
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogWarn(LogModuleType.Cloud, $"[CloudApisRequest] HttpCanceled method={method}");
            // Rethrown, so cancellation reaches the caller as an exception. This includes the
            // synchronous ThrowIfCancellationRequested in HttpsProtocol, because the request
            // lambda is invoked inside this try.
            throw;
        }
        catch (Exception exception)
        {
            // 错误态只返回异常类型名，调用方需要排查细节时可从日志读取真实异常。
            NLogHelper.LogError(
                LogModuleType.Cloud,
                $"[CloudApisRequest] HttpException method={method} exceptionType={exception.GetType().Name}",
                exception);
            // Any other failure, for example one raised while building headers or an
            // HttpRequestException from the client, becomes status 512 with only the type name,
            // such as "HttpRequestException".
            return HttpResponseData<T?>.Error(512, exception.GetType().Name);
        }
    }

    private static string? BuildRequestUrl(
        CloudRequestContext context,
        string resourcePath,
        Dictionary<string, object>? parameters)
    {
        // Parameters are ignored on this route because they travel in the calrano body field; for
        // example, a PlatformHost of " host/ " gives "host/apis".
        if (context.IsAuthenticated)
        {
            // NODE 主路由属于用户态，但统一以「有效 PlatformHost」作为可用条件；
            // token/用户身份由请求头继续校验，不在网络层提前判空。
            return string.IsNullOrWhiteSpace(context.PlatformHost)
                ? null
                : context.PlatformHost.Trim().TrimEnd('/') + "/apis";
        }

        // An anonymous context with a blank gateway domain is treated like a missing node and
        // yields null.
        if (string.IsNullOrWhiteSpace(context.AnonymousDomain))
        {
            return null;
        }

        // Parameters are folded into the path before the gateway URL is built, which is why
        // ExecuteAsync passes null request parameters on this route.
        var resourcePathWithParameters = JoinParameters(resourcePath, parameters);
        return CloudGatewayUrlBuilder.Build(context.AnonymousDomain, resourcePathWithParameters);
    }

    private static Dictionary<string, string> BuildHeaders(
        CloudRequestContext context,
        Dictionary<string, string>? customHeaders)
    {
        // Keys are case-insensitive, so a custom "Authorization" replaces the built-in
        // authorization entry instead of adding a second one. Anonymous requests still send
        // authorization, with an empty value. XTags is JSON built by interpolation: VersionCode 12
        // and VersionName "1.2" give {"versionCode":"12","version":"1.2"}.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Source"] = "brireria-pc",
            ["language"] = context.Language,
            ["SourceApp"] = "brireria-pc",
            ["authorization"] = context.IsAuthenticated ? context.AccessToken : string.Empty,
            ["Content-Type"] = "application/json",
            ["XTags"] = $"{{\"versionCode\":\"{context.VersionCode}\",\"version\":\"{context.VersionName}\"}}",
        };

        // Domain is added only on the authenticated route; anonymous requests omit the header
        // entirely.
        if (context.IsAuthenticated)
        {
            headers["Domain"] = context.Domain;
        }

        // Custom headers are applied last, so they override any default, including Content-Type,
        // language and Domain.
        if (customHeaders != null)
        {
            foreach (var (key, value) in customHeaders)
            {
                headers[key] = value;
            }
        }

        return headers;
    }

    /// <summary>
    /// body 中的 calrano 字段：Base64(UTF8(resourcePath，有参数时追加 "?" + 参数串))。
    /// </summary>
    private static Dictionary<string, string> BuildCalranoParameters(
        string resourcePath,
        Dictionary<string, object>? parameters)
    {
        // The encoded string is the same path-plus-query form the anonymous route puts in its URL;
        // for example, path "ab" with no parameters encodes to "YWI=".
        var parametersString = JoinParameters(resourcePath, parameters);
        return new Dictionary<string, string>
        {
            ["calrano"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(parametersString)),
        };
    }

    private static string JoinParameters(
        string resourcePath,
        Dictionary<string, object>? parameters)
    {
        // Only values are escaped, not keys, and a null value becomes empty. For example, {page=1,
        // q="a b"} gives "page=1&q=a%20b", and pairs appear in the dictionary's enumeration order.
        var parametersString = parameters != null && parameters.Count > 0
            ? string.Join("&", parameters.Select(item => $"{item.Key}={Uri.EscapeDataString(item.Value?.ToString() ?? string.Empty)}"))
            : string.Empty;

        // A null or empty parameter dictionary leaves the path unchanged with no trailing "?".
        return string.IsNullOrEmpty(parametersString)
            ? resourcePath
            : $"{resourcePath}?{parametersString}";
    }
}
