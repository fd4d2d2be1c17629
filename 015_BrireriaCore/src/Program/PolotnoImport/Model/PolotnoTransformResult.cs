/*
 * Carries the outcome of a transform to callers. Ok sets Success with a value and optional stats;
 * Fail sets Success to false with a message and an optional code. Both factories turn a null
 * warnings argument into an empty list. Neither sets SkippedElementTypes, which stays empty unless
 * it is assigned through init.
 */
namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// 统一的转换结果（对外 API 使用）。
/// </summary>
public sealed class PolotnoTransformResult<T>
{
    public bool Success { get; init; }
    public T? Value { get; init; }

    public string? ErrorMessage { get; init; }
    public string? ErrorCode { get; init; }

    /// <summary>非致命提示。</summary>
    public List<string> Warnings { get; init; } = [];

    /// <summary>被跳过的元素类型集合。</summary>
    public List<string> SkippedElementTypes { get; init; } = [];

    public PolotnoTransformStats? Stats { get; init; }

    public static PolotnoTransformResult<T> Ok(T value, List<string>? warnings = null, PolotnoTransformStats? stats = null)
        => new()
        {
            Success = true,
            Value = value,
            Warnings = warnings ?? [],
            Stats = stats,
        };

    /// <summary>
    /// Value is left at its default and Stats stays null on this path, so check Success before
    /// reading either.
    /// </summary>
    public static PolotnoTransformResult<T> Fail(string message, string? code = null, List<string>? warnings = null)
        => new()
        {
            Success = false,
            ErrorMessage = message,
            ErrorCode = code,
            Warnings = warnings ?? [],
        };
}

/// <summary>转换统计信息。</summary>
public sealed class PolotnoTransformStats
{
    public int DownloadedFontCount { get; init; }
    public int CachedFontCount { get; init; }
    public int DownloadedMediaCount { get; init; }
}
