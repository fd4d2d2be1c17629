namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// AI 通用原始 HTTP 结果：仅透出传输层 status + DataContent 文本，不做业务解析。
/// </summary>
public sealed record class AiCommonRawHttpResult
{
    /// <summary>HTTP 状态码。</summary>
    public required int StatusCode { get; init; }

    /// <summary>响应正文 UTF-8 文本（DataContent.Text）。</summary>
    public string? DataText { get; init; }
}
