using Brireria.Bll.ProgramScheduleCommon;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// Keeps the first terminal outcome. Once Status leaves Running, later finish calls return false
/// and change nothing.
/// </summary>
public sealed class SingleExportOperation
{
    private readonly object _sync = new();
    private SingleExportResult _result =
        new(SingleExportStatus.Running, Error: null);

    public SingleExportResult Result
    {
        get
        {
            lock (_sync)
                return _result;
        }
    }

    public bool TryCancel() =>
        TryFinish(SingleExportStatus.Canceled, error: null);

    /// <summary>
    /// A failure without a code is stored as Unknown, while TryComplete(false) leaves ErrorCode
    /// null.
    /// </summary>
    public bool TryFail(string? error, ExportErrorCode? errorCode = null) =>
        TryFinish(SingleExportStatus.Failed, error, errorCode ?? ExportErrorCode.Unknown);

    public bool TryComplete(bool success) =>
        TryFinish(success ? SingleExportStatus.Success : SingleExportStatus.Failed, error: null);

    private bool TryFinish(
        SingleExportStatus status,
        string? error,
        ExportErrorCode? errorCode = null)
    {
        lock (_sync)
        {
            if (_result.Status != SingleExportStatus.Running)
                return false;

            _result = new SingleExportResult(status, error, errorCode);
            return true;
        }
    }
}
