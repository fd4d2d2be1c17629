namespace Brireria.Core.AiCommon.Error;

/// <summary>
/// AI 通用错误：业务码 + 分类 + 细节（由 <see cref="AiCommonErrorPolicy.Map"/> 生成）。
/// </summary>
public sealed class AiCommonErrorDto
{
    /// <summary>业务码 / HTTP 码；未知为 -999。</summary>
    public required int Code { get; init; }

    /// <summary>错误分类（决定 Toast / 弹窗 / 重登录）。</summary>
    public required AiCommonErrorKind Kind { get; init; }

    /// <summary>细节说明（日志用），可为 null。</summary>
    public string? MessageKey { get; init; }
}
