using Brireria.Bll.ProgramScheduleCommon;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// Composes the single-export failure notification from the typed completion error,
/// falling back to the per-kind resource text when the producer supplied none or when
/// the classification carries no additional diagnostic signal. A failed export MUST map
/// to a non-success classification.
/// </summary>
public static class ExportFailureMessageHelper
{
    /// <summary>
    /// Resolves the failure text, or throws when invoked for a kind that cannot fail or
    /// with a classification outside the pinned contract.
    /// </summary>
    /// <param name="name">Target name interpolated into the fallback text.</param>
    /// <param name="isSchedule">True for schedule exports, false for program exports.</param>
    /// <param name="errorCode">Typed completion classification; must not be Success. May be null.</param>
    /// <param name="errorMessage">Producer-supplied completion text; may be null.</param>
    /// <param name="getResource">Resource resolver injected by the UI layer.</param>
    public static string Build(
        string name,
        bool isSchedule,
        ExportErrorCode? errorCode,
        string errorMessage,
        Func<string, string> getResource)
    {
        // Every member is listed explicitly; an added member falls to the discard arm and throws
        // until classified here.
        var carriesDiagnosticSignal = errorCode switch
        {
            // Without a classification the producer's text is used when present.
            null => true,
            // A failed export cannot classify as Success.
            ExportErrorCode.Success => throw new ArgumentException(
                "A failed export cannot carry Success", nameof(errorCode)),
            ExportErrorCode.InsufficientDiskSpace
                or ExportErrorCode.CommandWriteFailed or ExportErrorCode.TranscodeFailed
                or ExportErrorCode.PlanningFailed
                or ExportErrorCode.ValidationFailed
                or ExportErrorCode.AccessDenied => true,
            ExportErrorCode.DiskUnavailable
                or ExportErrorCode.SourceInvalid or ExportErrorCode.ProgramMissing or ExportErrorCode.ThumbnailMissing
                or ExportErrorCode.Cancelled
                or ExportErrorCode.SourceUnavailable
                or ExportErrorCode.SourceIdentityChanged
                or ExportErrorCode.Unknown
                or ExportErrorCode.DestinationIdentityUnavailable
                or ExportErrorCode.RollbackFailed => false,
            _ => throw new ArgumentOutOfRangeException(
                nameof(errorCode), errorCode, "Unmapped export failure")
        };

        // Whitespace-only text counts as absent. For example, AccessDenied with "  " falls through
        // to the resource text.
        if (carriesDiagnosticSignal && !string.IsNullOrWhiteSpace(errorMessage))
            return errorMessage;

        // The resolved text must be a valid format string with {0} for name. Any higher
        // placeholder makes string.Format throw.
        var resourceKey = isSchedule
            ? "Schedule_Export_Failed_Retry"
            : "Program_Export_Failed_Retry";
        return string.Format(getResource(resourceKey), name);
    }
}
