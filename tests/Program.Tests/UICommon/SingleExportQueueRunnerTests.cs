/*
 * Checks SingleExportQueueRunner.RunAsync, which runs an export delegate as a job on a
 * BackgroundTaskQueue and finishes when the job does. The tests control timing in two ways. A
 * one-worker queue can be held by an unfinished task, and events can make the export wait.
 * Together these cover cancellation before the export starts and cancellation while it runs.
 */
using Brireria.Base.Threading;
using Brireria.UI.Common.Helper;
using Xunit;

namespace Program.Tests.UICommon
{
    public class SingleExportQueueRunnerTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// WorkerCount sets how many jobs run at once, and a single worker lets a test hold the
        /// queue.
        /// </summary>
        private static BackgroundTaskQueue NewQueue(int workers = 2) =>
            new(new TaskProcessorOptions { WorkerCount = workers, BoundedCapacity = 0 }, "ExportTestQueue");

        [Fact]
        public async Task RunAsyncRunsTheExportOnTheQueue()
        {
            using var queue = NewQueue();
            var ranOn = -1;

            await SingleExportQueueRunner.RunAsync(queue, _ =>
            {
                ranOn = Environment.CurrentManagedThreadId;
                return true;
            }, CancellationToken.None).WaitAsync(Timeout);

            // Only shows that the export ran; which thread it ran on is not checked.
            Assert.NotEqual(-1, ranOn);
        }

        [Fact]
        public async Task CancelledBeforeItStartsTheExportNeverRuns()
        {
            using var queue = NewQueue(workers: 1);
            var blocker = new TaskCompletionSource();
            // Occupies the only worker, so the export stays queued until blocker completes.
            queue.Enqueue(() => blocker.Task);
            using var cts = new CancellationTokenSource();
            var ran = false;

            var run = SingleExportQueueRunner.RunAsync(queue, _ => ran = true, cts.Token);
            cts.Cancel();
            // Cancelling while the export is still queued ends the run with
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(Timeout));
            blocker.SetResult();
            await Task.Delay(200);

            // Even after the worker is freed and given 200 ms, the cancelled export never runs.
            Assert.False(ran);
        }

        [Fact]
        public async Task CancelledWhileRunningItReturnsOnlyAfterTheExportReturns()
        {
            using var queue = NewQueue();
            using var cts = new CancellationTokenSource();
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var finished = false;

            var run = SingleExportQueueRunner.RunAsync(queue, _ =>
            {
                started.Set();
                // The wait has a limit, so the job ends even if release is never set.
                release.Wait(Timeout);
                finished = true;
                return true;
            }, cts.Token);
            Assert.True(started.Wait(Timeout));
            cts.Cancel();
            await Task.Delay(200);

            // After cancellation the run stays incomplete while the export is still inside it.
            Assert.False(run.IsCompleted);
            release.Set();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(Timeout));
            // The run ends cancelled only once the export has returned.
            Assert.True(finished);
        }
    }
}
