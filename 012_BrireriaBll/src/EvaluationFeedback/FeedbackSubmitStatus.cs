/*
 * Three outcomes a feedback submission can return: success, busy or failed.
 */
namespace Brireria.Bll.EvaluationFeedback;

/// <summary>
/// 意见反馈提交结果（界面按此选择提示文案）。
/// </summary>
public enum FeedbackSubmitStatus
{
    Success,
    Busy,
    Failed,
}
