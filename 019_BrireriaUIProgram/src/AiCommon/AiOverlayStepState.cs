namespace Brireria.UI.Program.AiCommon;

/// <summary>遮罩阶段 chip 状态。</summary>
public enum AiOverlayStepState
{
    /// <summary>未开始。</summary>
    Pending,

    /// <summary>进行中（高亮）。</summary>
    Active,

    /// <summary>已完成。</summary>
    Done
}
