/*
 * Tests RunWithParamSync, which turns a callback-style operation into a Task. The delegate is
 * handed a callback, and the task completes with the first value passed to it. A throw inside the
 * delegate faults the task. A cancelled token ends the task as canceled, and a value passed to the
 * callback after that is ignored.
 */
using Brireria.Base.Utils.Helper;
using Xunit;

namespace Program.Tests.Base
{
    public class TaskAsyncHelperTests
    {
        [Fact]
        public async Task RunWithParamSync_FirstCallbackWins()
        {
            var result = await TaskAsyncHelper.RunWithParamSync<int>(callback =>
            {
                Task.Run(() =>
                {
                    callback(1);
                    // The second call comes after the first on the same thread, so it can only be
                    // ignored and does not throw.
                    callback(2);
                });
            });

            Assert.Equal(1, result);
        }

        [Fact]
        public async Task RunWithParamSync_ThrowFaultsTask()
        {
            // The throw happens inside the delegate, yet it surfaces only when the returned task
            // is awaited.
            var task = TaskAsyncHelper.RunWithParamSync<int>(_ => throw new InvalidOperationException("boom"));

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => task);
            Assert.Equal("boom", ex.Message);
        }

        [Fact]
        public async Task RunWithParamSync_TokenCancelsAndLateResultIsDropped()
        {
            using var cts = new CancellationTokenSource();
            Action<int> late = null;
            var task = TaskAsyncHelper.RunWithParamSync<int>(callback => late = callback, cts.Token);

            cts.Cancel();
            // Calling the callback after cancellation must neither throw nor complete the task
            // with 5.
            late(5);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
        }
    }
}
