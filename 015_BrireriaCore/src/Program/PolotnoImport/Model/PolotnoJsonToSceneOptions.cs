using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// JSON 转场景的选项。
/// </summary>
public sealed class PolotnoJsonToSceneOptions : PolotnoTransformOptionsBase
{
    /// <summary>输出画布宽度，可选。</summary>
    public int? OutputWidth { get; init; }

    /// <summary>同上，画布高度。</summary>
    public int? OutputHeight { get; init; }

    /// <summary>场景名称，可选。</summary>
    public string? SceneName { get; init; }

    /// <summary>场景总时长（毫秒），可选。</summary>
    public long? DurationMs { get; init; }
}
