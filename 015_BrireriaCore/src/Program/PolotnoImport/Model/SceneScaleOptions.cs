namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// 场景缩放选项。
/// </summary>
public sealed class SceneScaleOptions
{
    /// <summary>
    /// 布局缩放策略。
    /// </summary>
    public SceneScaleMode Mode { get; init; }

    /// <summary>
    /// 是否同步缩放文本字号。默认 true。
    /// </summary>
    public bool ScaleTypography { get; init; } = true;

    /// <summary>目标节目宽度（px），可选。</summary>
    public int? CurrentProgramWidth { get; init; }

    /// <summary>目标节目高度（px），可选。</summary>
    public int? CurrentProgramHeight { get; init; }

    /// <summary>场景设计宽度（px），可选。</summary>
    public int? DesignWidth { get; init; }

    /// <summary>场景设计高度（px）。</summary>
    public int? DesignHeight { get; init; }

    /// <summary>
    /// 源素材实际宽度（px），可选。
    /// </summary>
    public int? SourceWidth { get; init; }

    /// <summary>源素材实际高度（px）。</summary>
    public int? SourceHeight { get; init; }
}
