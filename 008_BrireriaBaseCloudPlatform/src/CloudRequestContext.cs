/*
 * Holds, as an immutable record, everything a cloud request needs to choose its route and build
 * its headers. Two factories supply it: one takes a new snapshot of app config and login state on
 * each call, and the other returns one fixed context every time.
 */
using System;

namespace Brireria.Base.CloudPlatform;

/// <summary>
/// 云平台请求上下文：
/// - Authenticated：主路由 {PlatformHost}/apis，调用方 resourcePath 为逻辑路径（如 user/current），经 body 透传
/// - Anonymous：由 CloudGatewayUrlBuilder 按 AnonymousDomain 与 resourcePath 拼好完整 URL
/// </summary>
public sealed record CloudRequestContext
{
    public CloudRequestContext(
        bool isAuthenticated,
        string platformHost,
        string domain,
        string accessToken,
        string anonymousDomain,
        string language,
        string versionName,
        long versionCode)
    {
        IsAuthenticated = isAuthenticated;
        PlatformHost = platformHost;
        Domain = domain;
        AccessToken = accessToken;
        AnonymousDomain = anonymousDomain;
        Language = language;
        VersionName = versionName;
        VersionCode = versionCode;
    }

    /// <summary>
    /// Decides the route in CloudApisRequest: true means {PlatformHost}/apis with authorization and
    /// Domain headers, false means the AnonymousDomain gateway URL with an empty authorization
    /// header.
    /// </summary>
    public bool IsAuthenticated { get; init; }

    /// <summary>已登录态：当前门户节点主机地址；匿名态可为空</summary>
    public string PlatformHost { get; init; }

    /// <summary>已登录 Header.Domain（即 NodeHost）；匿名态不发送</summary>
    public string Domain { get; init; }

    /// <summary>已登录 authorization；匿名态发送空值</summary>
    public string AccessToken { get; init; }

    /// <summary>匿名网关域名前缀，用于拼接匿名请求 URL</summary>
    public string AnonymousDomain { get; init; }

    public string Language { get; init; }

    public string VersionName { get; init; }

    public long VersionCode { get; init; }
}

/// <summary>
/// Because CloudApisRequest calls Create once per request, a login, logout or language change takes
/// effect on the next call without rebuilding anything.
/// </summary>
public sealed class CloudRequestContextFactory : ICloudRequestContextFactory
{
    /// <summary>
    /// 实时快照：读取当前登录态、节点地址、令牌、匿名域名、语言与版本信息。
    /// </summary>
    public CloudRequestContext Create()
    {
        var user = Config.CommonAppConfig.CloudUserInfo;
        var isLogin = Config.CommonAppConfig.IsCloudUserLogined;
        // Login state is read separately from the user object, so a context can be authenticated
        // while every user-derived field is an empty string; each missing value, at any level,
        // becomes empty rather than null.
        return new CloudRequestContext(
            isLogin,
            platformHost: user?.NodePlatformUrl ?? string.Empty,
            domain: user?.NodeHost ?? string.Empty,
            accessToken: user?.UserToken?.AccessToken ?? string.Empty,
            anonymousDomain: Config.CommonUrl.DomainUrl ?? string.Empty,
            language: Brireria.Base.Utils.Helper.LanguageHelper.GetCurrentCloudLanguageTag(),
            versionName: Config.CommonAppConfig.VersionName,
            versionCode: Config.CommonAppConfig.VersionCode);
    }
}

/// <summary>
/// 固定上下文：每次返回同一个请求上下文（用于绑定指定平台节点）
/// </summary>
public sealed class FixedCloudRequestContextFactory : ICloudRequestContextFactory
{
    /// <summary>
    /// The same instance is returned on every call, so all requests made through this factory share
    /// one unchanging set of host, domain, token, language and version values.
    /// </summary>
    private readonly CloudRequestContext _context;

    public FixedCloudRequestContextFactory(CloudRequestContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public CloudRequestContext Create() => _context;
}
