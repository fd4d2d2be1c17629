using System;
using System.Text;

namespace Config.Cloud;

/// <summary>
/// 匿名网关 URL：把匿名网关域名前缀（CommonUrl.DomainUrl）与逻辑路径拼成完整请求地址。
/// </summary>
public static class CloudGatewayUrlBuilder
{
    /// <summary>
    /// A domain without a scheme gets "https://". Exactly one slash joins domain and path, so
    /// "https://a.com/" with "v1/x?k=1" gives "https://a.com/v1/x?k=1".
    /// </summary>
    public static string Build(string anonymousDomain, string pathWithQuery)
    {
        var domain = anonymousDomain.Trim().TrimEnd('/');
        if (!domain.Contains("://", StringComparison.Ordinal))
        {
            domain = "https://" + domain;
        }

        return domain + "/" + (pathWithQuery ?? string.Empty).TrimStart('/');
    }

    /// <summary>
    /// 已登录主路由的完整地址（供 SSE 等自行发请求的调用方）：与 CloudApisRequest 一致，
    /// {PlatformHost}/apis?calrano=Base64(UTF8(resourcePath))。
    /// </summary>
    public static string BuildPlatformApisUrl(string platformHost, string resourcePath)
    {
        var calrano = Convert.ToBase64String(Encoding.UTF8.GetBytes(resourcePath ?? string.Empty));
        return platformHost.Trim().TrimEnd('/') + "/apis?calrano=" + calrano;
    }
}
