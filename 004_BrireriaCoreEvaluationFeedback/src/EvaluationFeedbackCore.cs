/*
 * Checks a five-rating feedback form, trims its text, posts it and turns the HTTP status code that
 * comes back into an EvaluationFeedbackResult, logging each outcome. SubmitAsync works in a fixed
 * order: a cancellation check, then Validate, then a copy of the record with the trimmed text,
 * then the post through EvaluationFeedbackRequest, then Classify. Apart from a null model, no
 * error leaves the post step. A cancellation and any other exception both come back as Failed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;

namespace Brireria.Core.EvaluationFeedback;

public sealed class EvaluationFeedbackCore : IEvaluationFeedbackCore
{
    /// <summary>
    /// The limit is checked on the trimmed text, so 800 characters with extra spaces around them
    /// still pass.
    /// </summary>
    private const int MaxContentLength = 800;

    private readonly EvaluationFeedbackRequest _request;

    public EvaluationFeedbackCore()
    : this(new EvaluationFeedbackRequest())
    {
    }

    public EvaluationFeedbackCore(EvaluationFeedbackRequest request)
    {
        _request = request ?? throw new ArgumentNullException(nameof(request));
    }

    public async Task<EvaluationFeedbackResult> SubmitAsync(
        EvaluationFeedbackModel model,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A token that is already cancelled returns Failed at once, before any validation, logging
        // or request.
        if (cancellationToken.IsCancellationRequested)
        {
            return EvaluationFeedbackResult.Failed;
        }

        // Null content counts as empty, so null text with all five ratings at zero is rejected as
        // EmptyInput.
        var normalizedContent = (model.Content ?? string.Empty).Trim();
        var validationReason = Validate(model, normalizedContent);
        if (validationReason is not null)
        {
            NLogHelper.LogWarn(
                LogModuleType.CoreDomain,
                $"[EvaluationFeedback] ValidationRejected reasonCode={validationReason}");
            return EvaluationFeedbackResult.ValidationRejected;
        }

        // The record copy leaves the caller's model unchanged and makes sure the trimmed text is
        // what gets posted.
        var normalized = model with { Content = normalizedContent };
        var stopwatch = Stopwatch.StartNew();
        NLogHelper.LogInfo(
            LogModuleType.CoreDomain,
            "[EvaluationFeedback] RequestStarted logicalEndpoint=" + EvaluationFeedbackRequest.Endpoint);

        try
        {
            // A null code, logged as "none", falls through Classify to Failed.
            var code = await _request.PostAsync(normalized, cancellationToken).ConfigureAwait(false);
            var result = Classify(code);
            NLogHelper.LogInfo(
                LogModuleType.CoreDomain,
                $"[EvaluationFeedback] SubmitCompleted httpCode={code?.ToString() ?? "none"} elapsedMs={stopwatch.ElapsedMilliseconds} result={result}");
            return result;
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogWarn(
                LogModuleType.CoreDomain,
                $"[EvaluationFeedback] SubmitCompleted elapsedMs={stopwatch.ElapsedMilliseconds} result=Failed reasonCode=Canceled");
            return EvaluationFeedbackResult.Failed;
        }
        catch (Exception exception)
        {
            NLogHelper.LogError(
                LogModuleType.CoreDomain,
                $"[EvaluationFeedback] SubmitCompleted elapsedMs={stopwatch.ElapsedMilliseconds} result=Failed exceptionType={exception.GetType().Name}",
                exception);
            return EvaluationFeedbackResult.Failed;
        }
    }

    /// <summary>
    /// Returns the first rule that fails, or null: range, then length, then emptiness. For example,
    /// a rating of 6 with 900 characters of text reports RatingOutOfRange.
    /// </summary>
    private static string? Validate(EvaluationFeedbackModel model, string content)
    {
        var ratings = new[]
        {
            model.DimFunction,
            model.DimEasy,
            model.DimSmooth,
            model.DimStable,
            model.DimProfessional
        };

        if (ratings.Any(value => value < 0 || value > 5))
        {
            return "RatingOutOfRange";
        }

        if (content.Length > MaxContentLength)
        {
            return "ContentTooLong";
        }

        // Zero is allowed and means unrated, so a single rating of 3 with no text passes.
        return ratings.All(value => value == 0) && content.Length == 0
            ? "EmptyInput"
            : null;
    }

    /// <summary>
    /// Only 200 and 429 have their own outcomes. Any other code, including 201 or null, gives
    /// Failed.
    /// </summary>
    private static EvaluationFeedbackResult Classify(int? code)
        => code switch
        {
            200 => EvaluationFeedbackResult.Success,
            429 => EvaluationFeedbackResult.Busy,
            _ => EvaluationFeedbackResult.Failed
        };
}
