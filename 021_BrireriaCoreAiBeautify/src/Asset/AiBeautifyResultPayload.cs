/*
 * An init-only snapshot of a parsed result. By default RenderHtml and both lists are non-null, and
 * the canvas sizes stay null when they are unknown.
 */
using System.Collections.Generic;

namespace Brireria.Core.AiBeautify.Asset;

/// <summary>AI 去痕结果 JSON（<c>output.renderHtml/manifest</c>）解析后的 Element 端快照（A6 约定）。</summary>
public sealed class AiBeautifyResultPayload
{
    public string RenderHtml { get; init; } = string.Empty;
    /// <summary>
    /// The empty-array default lets readers enumerate without a null check, unless an initializer
    /// sets null.
    /// </summary>
    public IReadOnlyList<AiBeautifyManifestFont> Fonts { get; init; } = System.Array.Empty<AiBeautifyManifestFont>();
    public IReadOnlyList<AiBeautifyManifestLayer> Layers { get; init; } = System.Array.Empty<AiBeautifyManifestLayer>();
    public int? CanvasWidth { get; init; }
    public int? CanvasHeight { get; init; }
}

public sealed class AiBeautifyManifestFont
{
    public string Family { get; init; }
    public string Url { get; init; }
}

public sealed class AiBeautifyManifestLayer
{
    /// <summary>图层类型原始值（text/image）。</summary>
    public string Type { get; init; }
    public string Src { get; init; }
}
