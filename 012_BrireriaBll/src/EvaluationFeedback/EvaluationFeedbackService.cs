/*
 * Submits a feedback model through the injected core and maps the core's result onto the BLL
 * submit status. Null models are rejected before the try, so they throw to the caller. Every
 * exception raised during submission is logged and reported as Failed, including cancellation
 * through the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Core.EvaluationFeedback;

namespace Brireria.Bll.EvaluationFeedback;

/// <summary>
/// 意见反馈 BLL 入口实现。
/// 提交流程：委托 Core.Submit → BLL 把
/// <see cref="EvaluationFeedbackResult"/> 映射为 <see cref="FeedbackSubmitStatus"/>。
/// </summary>
public sealed class EvaluationFeedbackService : IEvaluationFeedbackService
{
    private readonly IEvaluationFeedbackCore _core;

    /// <summary>
    /// 默认构造：使用 <see cref="EvaluationFeedbackCore"/> 默认实例。
    /// </summary>
    public static IEvaluationFeedbackService CreateDefault()
    {
        return new EvaluationFeedbackService(new EvaluationFeedbackCore());
    }

    public EvaluationFeedbackService(IEvaluationFeedbackCore core)
    {
        // A null core fails at construction instead of on the first submit.
        _core = core ?? throw new ArgumentNullException(nameof(core));
    }

    /// <inheritdoc />
    public async Task<FeedbackSubmitStatus> SubmitAsync(
        EvaluationFeedbackModel model,
        CancellationToken cancellationToken)
    {
        // This check sits outside the try, so a null model throws rather than becoming Failed.
        ArgumentNullException.ThrowIfNull(model);

        try
        {
            var coreResult = await _core.SubmitAsync(model, cancellationToken)
                .ConfigureAwait(false);

            // Any result other than Success or Busy, including values added later, maps to Failed.
            return coreResult switch
            {
                EvaluationFeedbackResult.Success => FeedbackSubmitStatus.Success,
                EvaluationFeedbackResult.Busy => FeedbackSubmitStatus.Busy,
                _ => FeedbackSubmitStatus.Failed,
            };
        }
        catch (Exception ex)
        {
            // Only the exception type name goes into the message; the exception itself is passed
            // as the last argument.
            NLogHelper.LogError(
                LogModuleType.Evaluation_Feedback,
                "[EvaluationFeedback] BllSubmitFailed "
                + $"exceptionType={ex.GetType().Name}",
                ex);
            return FeedbackSubmitStatus.Failed;
        }
    }
}
