namespace Brireria.Core.AiBeautify.Model;

/// <summary>
/// 一个图层。<see cref="Type"/> 为 <c>"image"</c> 时携带位置与宽高，
/// 为 <c>"text"</c> 时额外携带字体、字号与颜色。
/// </summary>
public sealed class AiBeautifyLayer
{
    /// <summary>图层类型：<c>"image"</c> 或 <c>"text"</c>。</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>图层标识（来自接口）。</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>图片 URL（仅图片图层）。</summary>
    public string? Src { get; init; }

    /// <summary>横坐标（px）。</summary>
    public double Left { get; init; }

    /// <summary>纵坐标（px）。</summary>
    public double Top { get; init; }

    /// <summary>宽度（px）。</summary>
    public double Width { get; init; }

    /// <summary>高度（px）。</summary>
    public double Height { get; init; }

    /// <summary>文本内容（仅文本图层）。</summary>
    public string? Text { get; init; }

    /// <summary>字体（仅文本图层）。</summary>
    public string? Font { get; init; }

    /// <summary>字号（仅文本图层）。</summary>
    public double? FontSize { get; init; }

    /// <summary>颜色，如 <c>"#54576f"</c>（仅文本图层）。</summary>
    public string? Color { get; init; }
}
