/*
 * Holds one cloud task history entry as read-only values: status, error code, raw JSON result and
 * progress fields flattened from the nested progress object.
 */
namespace Brireria.Core.AiCommon.Model;

/// <summary>
/// 云端任务历史记录（FusionHistory）。
/// </summary>
public sealed class AiCommonHistoryRecord
{
    /// <summary>historyId。</summary>
    public long Id { get; init; }

    /// <summary>
    /// Raw task type number; this class does not interpret it.
    /// </summary>
    public int Type { get; init; }

    /// <summary>业务状态，终态见 <see cref="AiCommonHistoryStatusCodes"/>。</summary>
    public int Status { get; init; }

    /// <summary>失败时的业务码。</summary>
    public int? ErrorCode { get; init; }

    /// <summary>
    /// Cloud task id as text, separate from the numeric Id that keys the history entry.
    /// </summary>
    public string? TaskId { get; init; }

    /// <summary>成功结果（JSON 文本）。</summary>
    public string? ResultData { get; init; }

    /// <summary>beautifyProgress.currentStep。</summary>
    public string? ProgressStepName { get; init; }

    /// <summary>beautifyProgress.currentStepIndex。</summary>
    public int? ProgressCloudStepIndex { get; init; }

    /// <summary>beautifyProgress.narrations 中最后一条非空 text。</summary>
    public string? ProgressNarration { get; init; }
}
