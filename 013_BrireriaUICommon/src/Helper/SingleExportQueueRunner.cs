using Brireria.Base.Threading;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// Default-lane adapter for the program and schedule single-export commands.
///
/// The work closure is queued on the background queue's default lane. Once the
/// queued call has finished or been canceled, the runner closes the pending work:
/// a closure that has not started yet is skipped (and reports <c>false</c> if it is
/// invoked later), while a closure that has already started is awaited until it
/// returns. The returned task therefore never completes while the export closure
/// is still running.
/// </summary>
public static class SingleExportQueueRunner
{
    public static async Task RunAsync(
        BackgroundTaskQueue queue,
        Func<CancellationToken, bool> work,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(work);

        // The wrapper lets the finally block stop a closure the queue would start after this call
        // returns or is canceled.
        var pendingWork = new PendingWork(work);
        try
        {
            await queue
                .RunAsync(pendingWork.Invoke, TaskPriority.DefaultLane, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the queue call throws or is canceled, so a started closure is always
            // awaited before returning.
            await pendingWork.CloseAndWaitAsync().ConfigureAwait(false);
        }
    }

    private sealed class PendingWork
    {
        private readonly object _sync = new();
        private readonly TaskCompletionSource _finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Func<CancellationToken, bool>? _work;
        private bool _started;
        private bool _closed;

        public PendingWork(Func<CancellationToken, bool> work)
        {
            _work = work;
        }

        public bool Invoke(CancellationToken token)
        {
            Func<CancellationToken, bool> work;
            lock (_sync)
            {
                // Closed before start: the closure never runs and the queue sees false.
                if (_closed)
                    return false;

                _started = true;
                work = _work!;
                // Clearing the reference guarantees the closure runs at most once.
                _work = null;
            }

            try
            {
                return work(token);
            }
            finally
            {
                // Signalled even when the work throws, so CloseAndWaitAsync cannot hang.
                _finished.TrySetResult();
            }
        }

        public Task CloseAndWaitAsync()
        {
            lock (_sync)
            {
                _closed = true;
                _work = null;
                // Under the lock, either Invoke has already claimed the work and is awaited, or it
                // will see _closed and skip.
                return _started ? _finished.Task : Task.CompletedTask;
            }
        }
    }
}
