namespace Brireria.Core.AiCommon.Progress;

/// <summary>
/// AI 美化步骤进度（对齐 Flutter DataModel.StepProgress）。
/// </summary>
public sealed class AiCommonStepProgress
{
    /// <summary>本地步骤序号（从 1 起）；映射失败为 null。</summary>
    public int? StepIndex { get; init; }

    public string? Title { get; init; }

    public string? Subtitle { get; init; }

    public AiCommonStepProgressMode Mode { get; init; }

    /// <summary>步骤只进不退：返回当前与新步骤中较大者。</summary>
    public static int ApplyStepIndex(int current, int next) => Math.Max(current, next);
}
