/*
 * Tests BackgroundTaskQueue, which runs delegates on a worker pool and hands back a Task per call.
 * That task completes with the delegate's result, faults with its exception, or ends canceled on
 * caller cancellation or on a stop without waiting. Every await is capped by WaitAsync(Timeout),
 * so a hang fails the test and does not block the run.
 */
using Brireria.Base.Threading;
using Xunit;

namespace Program.Tests.BaseThreading
{
    public class BackgroundTaskQueueTests
    {
        /// <summary>
        /// Ten seconds for each wait, so a failure does not hang the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static BackgroundTaskQueue NewQueue() =>
            new(new TaskProcessorOptions { WorkerCount = 2, BoundedCapacity = 0 }, "TestQueue");

        [Fact]
        public async Task RunAsyncReturnsTheResult()
        {
            using var queue = NewQueue();

            Assert.Equal(42, await queue.RunAsync(_ => 6 * 7).WaitAsync(Timeout));
            // Task.Yield makes the async overload go through a real await before it returns.
            Assert.Equal("done", await queue.RunAsync<string>(async _ => { await Task.Yield(); return "done"; }).WaitAsync(Timeout));
        }

        [Fact]
        public async Task RunAsyncFaultsWithTheActionsException()
        {
            using var queue = NewQueue();

            Func<CancellationToken, int> failing = _ => throw new FormatException();

            // The delegate's own exception type comes back, not a wrapper.
            await Assert.ThrowsAsync<FormatException>(() => queue.RunAsync(failing).WaitAsync(Timeout));
        }

        [Fact]
        public async Task CallerCancellationEndsRunningWorkAsCanceled()
        {
            using var queue = NewQueue();
            using var cts = new CancellationTokenSource();
            // Cancelling only after started proves that work already running is stopped, not only
            // work still in the queue.
            var started = new TaskCompletionSource();

            var task = queue.RunAsync(async token =>
            {
                started.TrySetResult();
                // The token given to the work follows cts, so this infinite delay can end only
                // through cancellation.
                await Task.Delay(System.Threading.Timeout.Infinite, token);
                return 1;
            }, TaskPriority.Normal, cts.Token);
            await started.Task.WaitAsync(Timeout);
            cts.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task.WaitAsync(Timeout));
            // Cancellation must leave the task canceled and not faulted.
            Assert.True(task.IsCanceled);
        }

        [Fact]
        public async Task StopWithoutWaitingCancelsPendingResults()
        {
            // No using here, so the queue can be disposed explicitly after the stop and checked
            // afterwards.
            var queue = NewQueue();
            var task = queue.RunAsync(async token =>
            {
                await Task.Delay(System.Threading.Timeout.Infinite, token);
                return 1;
            });

            // Stopping without waiting cancels the token of the running work, so its task ends
            // canceled.
            await queue.StopAsync(waitForCompletion: false).WaitAsync(Timeout);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task.WaitAsync(Timeout));
            queue.Dispose();
            // After Dispose, Enqueue throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => queue.Enqueue(() => Task.CompletedTask));
        }
    }
}
