using System;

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
}
