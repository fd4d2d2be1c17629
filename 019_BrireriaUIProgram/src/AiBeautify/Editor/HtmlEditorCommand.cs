using System.Text.Json;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>Context of a validated editing target.</summary>
public sealed record HtmlEditorPageContext(
    string PlayListUuid,
    string PageUuid,
    string PageDirectory,
    string ResourceRoot,
    string IndexHtmlPath,
    string IndexShowHtmlPath,
    string WindowId,
    int CanvasWidth,
    int CanvasHeight);

/// <summary>编辑器命令的 DTO；<paramref name="Payload"/> 可为 null 表示无参数命令。</summary>
public sealed record HtmlEditorCommand(string Name, object? Payload)
{
    /// <summary>
    /// Optional correlation id.
    /// </summary>
    public string? RequestId { get; init; }
}

/// <summary>
/// Requested placement of inserted content; the viewport values are only set for
/// <see cref="HtmlEditorPlacementKind.ViewportPoint"/>.
/// </summary>
public sealed record HtmlEditorPlacement(
    HtmlEditorPlacementKind Kind,
    double? ViewportX = null,
    double? ViewportY = null,
    double? ViewportWidth = null,
    double? ViewportHeight = null)
{
    /// <summary>Centered placement.</summary>
    public static HtmlEditorPlacement Center { get; } = new(HtmlEditorPlacementKind.Center);

    /// <summary>
    /// Anchors a point inside the current page viewport.
    /// </summary>
    public static HtmlEditorPlacement AtViewport(
        double x,
        double y,
        double viewportWidth,
        double viewportHeight)
    {
        // This also rejects NaN and infinities. x and y only need to be finite, so points outside
        // the viewport or below zero pass.
        if (!double.IsFinite(x) ||
            !double.IsFinite(y) ||
            !double.IsFinite(viewportWidth) ||
            !double.IsFinite(viewportHeight) ||
            viewportWidth <= 0 ||
            viewportHeight <= 0)
        {
            // The exception always names viewportWidth, even when x or y is the invalid value.
            throw new ArgumentOutOfRangeException(
                nameof(viewportWidth),
                "viewport 坐标和尺寸必须为有效数值，且尺寸必须大于零。");
        }

        // Only this factory fills the viewport values. Center leaves all four null.
        return new(
            HtmlEditorPlacementKind.ViewportPoint,
            x,
            y,
            viewportWidth,
            viewportHeight);
    }
}
