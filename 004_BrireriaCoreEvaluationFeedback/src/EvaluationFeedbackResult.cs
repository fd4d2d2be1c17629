/*
 * The outcomes of a submission. ValidationRejected means no request was sent.
 */
namespace Brireria.Core.EvaluationFeedback;

public enum EvaluationFeedbackResult
{
    ValidationRejected = 0,
    Success = 1,
    Busy = 2,
    Failed = 3,
}
