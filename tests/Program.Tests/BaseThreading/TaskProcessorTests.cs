/*
 * Tests TaskProcessor, which must be started before Enqueue and returns a Guid for each queued
 * item. Workers take waiting items by priority. TryCancel removes a queued item, and a cancelled
 * item is reported through TaskFailed. TaskFailed and TaskCompleted report each outcome, and
 * StopAsync leaves the state Stopped. StartBlockedProcessor holds the only worker on a gate, so
 * items queue up and their order can be checked.
 */
using Brireria.Base.Threading;
using Xunit;

namespace Program.Tests.BaseThreading
{
    public class TaskProcessorTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// One worker, held busy by a gate task, so the three queued tasks wait and are then taken
        /// strictly High, Normal, Low whatever the order they were enqueued in.
        /// </summary>
        private static (TaskProcessor processor, TaskCompletionSource gate) StartBlockedProcessor()
        {
            var processor = new TaskProcessor(new TaskProcessorOptions { WorkerCount = 1 }, "Test");
            processor.Start();
            var gate = new TaskCompletionSource();
            var started = new TaskCompletionSource();
            processor.Enqueue(async () =>
            {
                started.TrySetResult();
                await gate.Task;
            });
            // Blocks until the gate task is running, so the items enqueued next have to wait in
            // the queue.
            Assert.True(started.Task.Wait(Timeout));
            return (processor, gate);
        }

        [Fact]
        public async Task QueuedTasksRunInPriorityOrder()
        {
            var (processor, gate) = StartBlockedProcessor();
            using (processor)
            {
                var order = new List<string>();
                // Low is enqueued first and high last, so the recorded order shows priority and
                // not arrival.
                processor.Enqueue(async (string name) => { lock (order) order.Add(name); await Task.Yield(); }, "low", TaskPriority.Low);
                processor.Enqueue(async (string name) => { lock (order) order.Add(name); await Task.Yield(); }, "normal", TaskPriority.Normal);
                processor.Enqueue(async (string name) => { lock (order) order.Add(name); await Task.Yield(); }, "high", TaskPriority.High);

                gate.SetResult();
                // waitForCompletion: true lets the released worker run all three queued items
                // before the stop completes.
                await processor.StopAsync(waitForCompletion: true);

                Assert.Equal(new[] { "high", "normal", "low" }, order);
                Assert.Equal(ProcessorState.Stopped, processor.State);
            }
        }

        [Fact]
        public async Task CancelledQueuedTaskNeverRunsAndIsReportedAsFailed()
        {
            var (processor, gate) = StartBlockedProcessor();
            using (processor)
            {
                var failed = new TaskCompletionSource<TaskFailedEventArgs>();
                processor.TaskFailed += (_, e) => failed.TrySetResult(e);
                var ran = false;
                var id = processor.Enqueue(() => { ran = true; return Task.CompletedTask; });

                // TryCancel is true for the item still queued and false for an id it never issued.
                Assert.True(processor.TryCancel(id));
                Assert.False(processor.TryCancel(Guid.NewGuid()));
                gate.SetResult();

                // The cancelled item is not dropped silently: TaskFailed reports its id with an
                // OperationCanceledException.
                var args = await failed.Task.WaitAsync(Timeout);
                Assert.Equal(id, args.TaskId);
                Assert.IsAssignableFrom<OperationCanceledException>(args.Exception);
                await processor.StopAsync();
                // Checked after StopAsync, so the worker has had every chance to run the item.
                Assert.False(ran);
            }
        }

        [Fact]
        public async Task FailingTaskRaisesTaskFailedAndOthersComplete()
        {
            using var processor = new TaskProcessor(new TaskProcessorOptions { WorkerCount = 2 }, "Test");
            var failed = new TaskCompletionSource<TaskFailedEventArgs>();
            var completed = new TaskCompletionSource<Guid>();
            processor.TaskFailed += (_, e) => failed.TrySetResult(e);
            processor.TaskCompleted += (_, e) => completed.TrySetResult(e.TaskId);

            // Enqueue before Start is refused.
            Assert.Throws<InvalidOperationException>(() => processor.Enqueue(() => Task.CompletedTask));
            processor.Start();

            // The delegate throws before it can return a Task, and the processor must still catch
            // this and report it.
            var badId = processor.Enqueue(() => throw new FormatException("bad"));
            var goodId = processor.Enqueue(() => Task.CompletedTask);

            var args = await failed.Task.WaitAsync(Timeout);
            Assert.Equal(badId, args.TaskId);
            Assert.IsType<FormatException>(args.Exception);
            // With two workers, the good item completes although the other one failed.
            Assert.Equal(goodId, await completed.Task.WaitAsync(Timeout));
            await processor.StopAsync();
        }

        [Fact]
        public async Task BoundedQueueRejectsWhenFull()
        {
            var processor = new TaskProcessor(new TaskProcessorOptions { WorkerCount = 1, BoundedCapacity = 1 }, "Test");
            processor.Start();
            var gate = new TaskCompletionSource();
            using (processor)
            {
                // Holds the only worker on the gate, so later items stay in the queue.
                processor.Enqueue(() => gate.Task);
                // The dispatcher may already hold the first item; fill the single slot, then one more
                // write must fail.
                var exception = Record.Exception(() =>
                {
                    processor.Enqueue(() => Task.CompletedTask);
                    processor.Enqueue(() => Task.CompletedTask);
                });
                // A full queue throws InvalidOperationException and does not wait for room.
                Assert.IsType<InvalidOperationException>(exception);
                gate.SetResult();
                await processor.StopAsync();
            }
        }
    }
}
