/*
 * Newtonsoft.Json maps one design element onto this object, covering the common geometry plus the
 * image/video, text, group and animation fields in one flat shape. Which fields matter depends on
 * Type. Nested elements live in Children, while Animations are kept as raw JTokens for later
 * interpretation.
 */
namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// 对 Polotno 单个元素的 DTO 映射。
/// </summary>
public sealed class PolotnoElementDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Defaults to empty rather than null, so type checks on an element without a "type" key
    /// compare against an empty string.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("type")]
    public string Type { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Geometry keys that are missing stay 0, and so do the missing numeric text keys.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("x")]
    public double X { get; set; }

    [Newtonsoft.Json.JsonProperty("y")]
    public double Y { get; set; }

    [Newtonsoft.Json.JsonProperty("width")]
    public double Width { get; set; }

    [Newtonsoft.Json.JsonProperty("height")]
    public double Height { get; set; }

    [Newtonsoft.Json.JsonProperty("rotation")]
    public double Rotation { get; set; }

    /// <summary>
    /// Missing opacity means fully opaque, not 0, because the initializer survives when the key is
    /// absent.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("opacity")]
    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// An element without a "visible" key is treated as visible.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("visible")]
    public bool Visible { get; set; } = true;

    // —— 图片 / 视频 ——
    [Newtonsoft.Json.JsonProperty("src")]
    public string? Src { get; set; }

    /// <summary>媒体时长；Polotno 里键名也叫 duration。</summary>
    [Newtonsoft.Json.JsonProperty("duration")]
    public double MediaDuration { get; set; }

    // —— 文本 ——
    [Newtonsoft.Json.JsonProperty("text")]
    public string? Text { get; set; }

    [Newtonsoft.Json.JsonProperty("fontSize")]
    public double FontSize { get; set; }

    [Newtonsoft.Json.JsonProperty("fontFamily")]
    public string? FontFamily { get; set; }

    [Newtonsoft.Json.JsonProperty("fontStyle")]
    public string? FontStyle { get; set; }

    [Newtonsoft.Json.JsonProperty("fontWeight")]
    public string? FontWeight { get; set; }

    [Newtonsoft.Json.JsonProperty("textDecoration")]
    public string? TextDecoration { get; set; }

    [Newtonsoft.Json.JsonProperty("fill")]
    public string? Fill { get; set; }

    [Newtonsoft.Json.JsonProperty("align")]
    public string? Align { get; set; }

    [Newtonsoft.Json.JsonProperty("verticalAlign")]
    public string? VerticalAlign { get; set; }

    /// <summary>
    /// Defaults to a 1.0 multiplier when absent, unlike FontSize and LetterSpacing, which fall back
    /// to 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("lineHeight")]
    public double LineHeight { get; set; } = 1.0;

    [Newtonsoft.Json.JsonProperty("letterSpacing")]
    public double LetterSpacing { get; set; }

    [Newtonsoft.Json.JsonProperty("stroke")]
    public string? Stroke { get; set; }

    [Newtonsoft.Json.JsonProperty("strokeWidth")]
    public double StrokeWidth { get; set; }

    [Newtonsoft.Json.JsonProperty("backgroundEnabled")]
    public bool BackgroundEnabled { get; set; }

    [Newtonsoft.Json.JsonProperty("backgroundColor")]
    public string? BackgroundColor { get; set; }

    /// <summary>
    /// Stays 1.0 when absent; this matters only when BackgroundEnabled is true.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("backgroundOpacity")]
    public double BackgroundOpacity { get; set; } = 1.0;

    [Newtonsoft.Json.JsonProperty("shadowEnabled")]
    public bool ShadowEnabled { get; set; }

    // —— Group ——
    [Newtonsoft.Json.JsonProperty("children")]
    public List<PolotnoElementDto>? Children { get; set; } = [];

    // —— 动画 ——
    [Newtonsoft.Json.JsonProperty("animations")]
    public List<Newtonsoft.Json.Linq.JToken>? Animations { get; set; }
}
