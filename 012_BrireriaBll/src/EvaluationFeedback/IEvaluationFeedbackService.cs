/*
 * Declares one asynchronous, cancellable call that submits a feedback model and resolves to a
 * FeedbackSubmitStatus.
 */
using System.Threading;
using System.Threading.Tasks;
using Brireria.Core.EvaluationFeedback;

namespace Brireria.Bll.EvaluationFeedback;

/// <summary>
/// 意见反馈 BLL 入口。
/// </summary>
public interface IEvaluationFeedbackService
{
    Task<FeedbackSubmitStatus> SubmitAsync(EvaluationFeedbackModel model, CancellationToken cancellationToken);
}
