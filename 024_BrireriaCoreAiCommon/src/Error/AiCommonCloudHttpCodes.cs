namespace Brireria.Core.AiCommon.Error;

/// <summary>
/// 云端 HTTP 状态码常量。
/// </summary>
public static class AiCommonCloudHttpCodes
{
    /// <summary>未授权：令牌失效，需重登录。</summary>
    public const int Http401 = 401;
}
