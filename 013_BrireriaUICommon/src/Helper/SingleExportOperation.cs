using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Bll.ProgramScheduleCommon.File;
using Brireria.Core.Program.Model.Data;
using brireria.Core.Device.Model.Device;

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

    /// <summary>
    /// The temporary package of an export in progress. This export writes straight into the export
    /// folder, so there is none and it stays null.
    /// </summary>
    public string? TempZip { get; private set; }

    /// <summary>True while the export runs; the completion callback sets it back to false.</summary>
    public bool IsOprationFinish { get; set; }

    /// <summary>
    /// Exports the program into selectedPath on the background queue's default lane
    /// (<see cref="PlayListExportBLL.ExportPlayList"/>), reporting progress through updateProgress
    /// unless reportProgress is false. Success is kept and onFinished called; a failure keeps its
    /// code; a cancel ends the operation as cancelled.
    /// </summary>
    public async Task Instance(PlayListData playListData, string selectedPath,
        Action<ProgressStatus, int, string> updateProgress, Func<Task> onFinished, DeviceModel device, int modelId,
        ProgramPackingStrategy packingStrategy, bool reportProgress, CancellationToken cancellationToken,
        string? terminalType = null)
    {
        NLogHelper.LogInfo(LogModuleType.ImportExport,
            $"Export {playListData?.Name} model={modelId} terminal={terminalType} packing={packingStrategy}");
        IsOprationFinish = true;
        ExportErrorCode? failure = null;
        var success = false;
        try
        {
            await SingleExportQueueRunner.RunAsync(BackgroundTaskQueue.Instance, token =>
            {
                success = PlayListExportBLL.ExportPlayList(playListData, device, selectedPath, false,
                    reportProgress ? updateProgress : null, token,
                    resetCommandFile: packingStrategy != ProgramPackingStrategy.ToBeCompleted,
                    onFailure: code => failure = code);
                return success;
            }, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            TryCancel();
            return;
        }

        if (!success)
        {
            TryFail(null, failure);
            return;
        }

        TryComplete(true);
        if (onFinished != null)
        {
            await onFinished().ConfigureAwait(true);
        }
    }

    /// <summary>Writes the end of the export for the device, with its code, to the export log.</summary>
    public void Notify2(string sn, ExportErrorCode errorCode)
    {
        NLogHelper.LogInfo(LogModuleType.ImportExport, $"Export ended sn={sn} code={errorCode} status={Result.Status}");
    }

    public bool TryCancel() =>
        TryFinish(SingleExportStatus.Canceled, error: null);

    /// <summary>
    /// A failure without a code is stored as Unknown, while TryComplete(false) leaves ErrorCode
    /// null.
    /// </summary>
    public bool TryFail(string? error, ExportErrorCode? errorCode = null) =>
        TryFinish(SingleExportStatus.Failed, error, errorCode ?? ExportErrorCode.Unknown);

    /// <summary>A failure with no message and no code (stored as Unknown).</summary>
    public bool TryFail() => TryFail(null);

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
