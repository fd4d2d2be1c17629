/*
 * Holds the outcome of a localize step: a success flag, an HTML path for preview, and an optional
 * failure kind.
 */
#nullable disable

using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Asset;

public sealed class AiBeautifyLocalizeResult
{
    /// <summary>本地化成功；<see cref="TempIndexHtmlPath"/> 可供预览</summary>
    public bool Success { get; init; }

    public string TempIndexHtmlPath { get; init; }

    public AiBeautifyLocalizeFailKind? FailKind { get; init; }
}
