/*
 * The contract behind EvaluationFeedbackCore, so callers can submit feedback without depending on
 * the concrete class.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.EvaluationFeedback;

public interface IEvaluationFeedbackCore
{
    Task<EvaluationFeedbackResult> SubmitAsync(
        EvaluationFeedbackModel model,
        CancellationToken cancellationToken);
}
