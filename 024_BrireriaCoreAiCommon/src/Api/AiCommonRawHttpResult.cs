namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 裸 HTTP 结果：状态码 + 响应体，不含业务 Code/Msg 解析（用于萤石等容许非 200 的第三方）。
/// </summary>
public sealed class AiCommonRawHttpResult
{
    /// <summary>HTTP 状态码。</summary>
    public required int StatusCode { get; init; }

    /// <summary>响应体字符串。</summary>
    public required string Body { get; init; }
}
