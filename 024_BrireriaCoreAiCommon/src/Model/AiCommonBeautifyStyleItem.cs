namespace Brireria.Core.AiCommon.Model;

/// <summary>
/// 美化风格 / 构图清单项。
/// </summary>
public sealed class AiCommonBeautifyStyleItem
{
    public required string Id { get; init; }

    /// <summary>style / composition。</summary>
    public required string Type { get; init; }

    public string? Icon { get; init; }

    /// <summary>语言（小写）→ 显示名。</summary>
    public IReadOnlyDictionary<string, string>? Names { get; init; }
}
