using System.Threading.Tasks;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.View;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// Throttles progress callbacks onto the UI thread. Each program's
/// <c>ProgramFileScan.Progress</c> can fire hundreds of times per second while
/// scanning a binary; marshalling every payload via Dispatcher.Invoke (Send) blocks
/// the worker until the shell processes the message, saturating the UI and stalling
/// both the worker and the dispatcher. This class coalesces payloads to at most
/// ~10 UI updates per second while still surfacing meaningful progress.
/// </summary>
public sealed class ImportExportProgressUiUpdater : IDisposable
{
    /// <summary>
    /// 100 ms caps flushes at about ten per second, e.g. 500 reports in one second collapse to
    /// roughly ten UI updates.
    /// </summary>
    private const int ThrottleMs = 100;

    private readonly ProgressWindow _window;
    private readonly bool _isBatch;
    private readonly bool _isExport;
    private readonly bool _autoCloseOnFinish;
    private readonly object _sync = new();

    private int _completed;
    private int _total;
    private int _progressValue;

    private ProgressStatus _singleStatus;
    private int _singleProgress;
    private Action<ProgressStatus, int> _singleApplyProgress;

    /// <summary>
    /// Tick count of the last flush. Starting at 0 lets the first report flush immediately.
    /// </summary>
    private long _lastUiUpdateMs;
    /// <summary>
    /// 1 while a delayed flush is queued, else 0. Batch and single paths share it.
    /// </summary>
    private int _scheduled;
    private bool _disposed;

    public ImportExportProgressUiUpdater(ProgressWindow window, bool isBatch, bool isExport)
    {
        _window = window;
        _isBatch = isBatch;
        _isExport = isExport;
    }

    /// <summary>An import (isExport false).</summary>
    public ImportExportProgressUiUpdater(ProgressWindow window, bool isBatch)
        : this(window, isBatch, false)
    {
    }

    /// <summary>
    /// The single-program export form: singleSnMode true shows the batch count line, and with
    /// autoCloseOnFinish the window closes once the export ends (finished or failed).
    /// </summary>
    public ImportExportProgressUiUpdater(ProgressWindow window, bool? singleSnMode, bool? autoCloseOnFinish)
        : this(window, singleSnMode == true, isExport: true)
    {
        _autoCloseOnFinish = autoCloseOnFinish == true;
    }

    /// <summary>
    /// Single-export progress: the phase and its percent make the overall value. A failure closes
    /// the window when it closes on finish.
    /// </summary>
    public void UpdateProgress(ProgressStatus status, int progress, string message)
    {
        ReportSingle(status, progress, (s, p) => _window.ProgressValue = (int)ImportExportShared.CalculateOverallProgress(s, p));
        if (status == ProgressStatus.Failed)
        {
            CloseOnFinish();
        }
    }

    /// <summary>Holds the bar at progressValue while the export winds up.</summary>
    public void ShowWait(int progressValue)
    {
        UiDispatcherProvider.Post(() =>
        {
            if (!_disposed)
                _window.ProgressValue = progressValue;
        });
    }

    /// <summary>Sets the bar back to 0 after a finished export, closing the window when it closes on finish.</summary>
    public void ResetProgress()
    {
        UiDispatcherProvider.Post(() =>
        {
            if (!_disposed)
                _window.ProgressValue = 0;
        });
        CloseOnFinish();
    }

    private void CloseOnFinish()
    {
        if (!_autoCloseOnFinish)
            return;

        UiDispatcherProvider.Post(() =>
        {
            if (_window.IsVisible)
                _window.Close();
        });
    }

    /// <summary>
    /// Called by the worker thread every time a program completes. Latest values
    /// win — intermediate updates between flushes are coalesced.
    /// </summary>
    public void ReportBatch(int completed, int total, int progressValue)
    {
        if (_disposed)
            return;

        lock (_sync)
        {
            _completed = completed;
            _total = total;
            _progressValue = progressValue;
        }

        var now = Environment.TickCount64;
        // Reaching 100 bypasses the throttle so the final value is never left waiting.
        var done = progressValue >= 100;

        bool doFlushNow;
        lock (_sync)
            doFlushNow = done || now - _lastUiUpdateMs >= ThrottleMs;

        if (doFlushNow)
        {
            PostFlush();
            return;
        }

        // Only one delayed flush is queued at a time. It reads the fields when it runs, so the
        // newest values win.
        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0)
            return; // a flush is already queued; it will pick up the newest values

        _ = Task.Run(async () =>
        {
            await Task.Delay(ThrottleMs).ConfigureAwait(false);
            // Cleared before flushing so a report arriving during the flush can queue the next
            // delay.
            Interlocked.Exchange(ref _scheduled, 0);
            PostFlush();
        });
    }

    /// <summary>
    /// Single-program variant. Always flushes intermediate phase changes immediately —
    /// their count is bounded (typically Preparing → Decompressing → Loading → Success)
    /// — and throttles percent payloads during the scan phase.
    /// </summary>
    public void ReportSingle(ProgressStatus status, int progress, Action<ProgressStatus, int> applyProgress)
    {
        if (_disposed)
            return;

        lock (_sync)
        {
            _singleStatus = status;
            _singleProgress = progress;
            _singleApplyProgress = applyProgress;
        }

        var now = Environment.TickCount64;
        // Terminal statuses skip the throttle so the last state always gets posted.
        var transitionToTerminal = status is ProgressStatus.Success or ProgressStatus.Failed;

        bool doFlushNow;
        lock (_sync)
            doFlushNow = transitionToTerminal || now - _lastUiUpdateMs >= ThrottleMs;

        if (doFlushNow)
        {
            PostSingle();
            return;
        }

        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0)
            return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(ThrottleMs).ConfigureAwait(false);
            Interlocked.Exchange(ref _scheduled, 0);
            PostSingle();
        });
    }

    public void Dispose()
    {
        // Queued UI callbacks check this flag, so updates already posted become no-ops after
        // disposal.
        _disposed = true;
        Interlocked.Exchange(ref _scheduled, 0);
    }

    private void PostFlush()
    {
        int completed, total, progressValue;
        lock (_sync)
        {
            completed = _completed;
            total = _total;
            progressValue = _progressValue;
            // The timestamp is taken at post time, not when the dispatcher applies the update.
            _lastUiUpdateMs = Environment.TickCount64;
        }

        UiDispatcherProvider.Post(() =>
        {
            if (_disposed)
                return;

            ApplyBatchProgressText(completed, total);
            _window.ProgressValue = progressValue;
        });
    }

    private void PostSingle()
    {
        Action<ProgressStatus, int> applyProgress;
        ProgressStatus status;
        int progress;
        lock (_sync)
        {
            status = _singleStatus;
            progress = _singleProgress;
            applyProgress = _singleApplyProgress;
            _lastUiUpdateMs = Environment.TickCount64;
        }

        UiDispatcherProvider.Post(() =>
        {
            if (_disposed)
                return;

            // Uses the callback from the latest report. A null callback is skipped.
            applyProgress?.Invoke(status, progress);
        });
    }

    private void ApplyBatchProgressText(int completed, int total)
    {
        // Batch text takes completed and total as {0} and {1}, e.g. 3 and 10. Single text is used
        // without formatting.
        var staticResKey = _isBatch
            ? _isExport ? "Program_Export_Running_Batch" : "Program_Import_Running_Batch"
            : _isExport ? "Program_Export_Running" : "Program_Import_Running";

        _window.StaticText = _isBatch
            ? string.Format(ResourceDictionaryManager.GetResource(staticResKey), completed, total)
            : ResourceDictionaryManager.GetResource(staticResKey);
    }
}
