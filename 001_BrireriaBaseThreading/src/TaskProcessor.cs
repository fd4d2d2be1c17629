using Brireria.Base.Log;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Brireria.Base.Threading
{
    /// <summary>
    /// Generic task processor with parallel execution, task management, and cancellation support.
    /// Uses Channel&lt;T&gt; for efficient task queuing and SemaphoreSlim for concurrency control.
    /// Supports priority queues (High, Normal, Low).
    /// </summary>
    public class TaskProcessor : ITaskProcessor, IDisposable
    {
        /// <summary>
        /// Event raised when a task completes successfully.
        /// </summary>
        public event EventHandler<TaskCompletedEventArgs>? TaskCompleted;

        /// <summary>
        /// Event raised when a task fails with an exception.
        /// </summary>
        public event EventHandler<TaskFailedEventArgs>? TaskFailed;
        /// <summary>
        /// Guards state transitions and the swapping of channels, semaphores and the global token
        /// source in Start and StopAsync.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Must match the channel array: the priority is cast to an int and used as the index, and
        /// index 2 is read first (high), then 1, then 0.
        /// </summary>
        private const int PriorityCount = 3;
        private readonly TaskProcessorOptions _options;
        private readonly string _processorName;
        /// <summary>
        /// Holds every item from creation until RemoveAndDispose. Because TryCancel looks items up
        /// here, both queued and running tasks can be cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskItem> _taskStore;
        private Channel<TaskItem>[] _priorityChannels;
        /// <summary>
        /// Counts wake-ups for the dispatcher. Each enqueue, each TryCancel and each stop adds one,
        /// so a wake-up does not always mean an item is waiting.
        /// </summary>
        private SemaphoreSlim? _itemSignal;
        /// <summary>
        /// Holds WorkerCount slots. The dispatcher takes one before dequeuing, and it is given back
        /// when the task finishes or is skipped.
        /// </summary>
        private SemaphoreSlim? _concurrencySemaphore;
        private CancellationTokenSource? _globalCts;
        private Task? _dispatcherTask;
        /// <summary>
        /// Every concurrent StopAsync caller awaits the same instance. Start replaces it so an
        /// earlier, already completed stop cannot satisfy a later one.
        /// </summary>
        private TaskCompletionSource _stopTcs;
        private int _runningCount;
        private int _queuedCount;
        private int _disposed;
        private ProcessorState _state;

        /// <summary>
        /// Gets the current state of the processor.
        /// </summary>
        public ProcessorState State => _state;

        /// <summary>
        /// Gets the number of tasks currently queued (waiting to execute).
        /// Thread-safe.
        /// </summary>
        public int QueuedCount => Volatile.Read(ref _queuedCount);

        /// <summary>
        /// Gets the number of tasks currently running.
        /// Thread-safe.
        /// </summary>
        public int RunningCount => Volatile.Read(ref _runningCount);

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskProcessor"/> class.
        /// </summary>
        /// <param name="options">Processor configuration. If null, default options are used.</param>
        /// <param name="processorName">Name for logging and debugging.</param>
        public TaskProcessor(TaskProcessorOptions? options = null, string processorName = "TaskProcessor")
        {
            _options = options ?? new TaskProcessorOptions();
            // Must run before CreatePriorityChannels, which reads BoundedCapacity.
            ValidateOptions(_options);
            _processorName = processorName;
            _taskStore = new ConcurrentDictionary<Guid, TaskItem>();
            // Created here so the field is never null. Start builds a fresh set anyway.
            _priorityChannels = CreatePriorityChannels();
            _stopTcs = CreateTaskCompletionSource();

            _state = ProcessorState.Idle;

            NLogHelper.LogInfo(
                LogModuleType.ScanHandler,
                $"[{_processorName}] TaskProcessor created with WorkerCount={_options.WorkerCount}, BoundedCapacity={_options.BoundedCapacity}");
        }

        /// <summary>
        /// Starts the processor and begins processing tasks.
        /// Can be called from the Idle or Stopped state.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if processor is disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the processor is running or stopping.</exception>
        public void Start()
        {
            ObjectDisposedException.ThrowIf(_disposed == 1, this);

            lock (_stateLock)
            {
                if (_state != ProcessorState.Idle && _state != ProcessorState.Stopped)
                {
                    throw new InvalidOperationException($"TaskProcessor cannot be started from {_state} state.");
                }
                // StopAsync completes the writers, and a completed channel never accepts writes
                // again, so each start needs new channels.
                _priorityChannels = CreatePriorityChannels();
                _itemSignal?.Dispose();
                // Starts at zero so the dispatcher blocks until the first enqueue or a stop.
                _itemSignal = new SemaphoreSlim(0);
                _concurrencySemaphore?.Dispose();
                // For example, WorkerCount=4 allows at most 4 ExecuteTaskAsync calls in flight.
                _concurrencySemaphore = new SemaphoreSlim(_options.WorkerCount, _options.WorkerCount);
                _globalCts?.Dispose();
                _globalCts = new CancellationTokenSource();
                _stopTcs = CreateTaskCompletionSource();
                // The old channels were discarded with their items, so their count no longer
                // applies.
                Interlocked.Exchange(ref _queuedCount, 0);
                _state = ProcessorState.Running;

                NLogHelper.LogInfo(
                    LogModuleType.ScanHandler,
                    $"[{_processorName}] TaskProcessor started with WorkerCount={_options.WorkerCount}");

                // Launched inside the lock after the state is Running, so the dispatcher's first
                // ChannelsDrained check sees Running.
                _dispatcherTask = Task.Run(() => DispatcherLoopAsync(_globalCts.Token));
            }
        }

        /// <summary>
        /// Stops the processor.
        /// </summary>
        /// <param name="waitForCompletion">
        /// If true, waits for all running tasks to complete.
        /// If false, cancels all running tasks immediately.
        /// </param>
        public async Task StopAsync(bool waitForCompletion = true)
        {
            Task? dispatcherTask;
            CancellationTokenSource? globalCts;
            TaskCompletionSource stopTcs;

            lock (_stateLock)
            {
                if (_state == ProcessorState.Idle || _state == ProcessorState.Stopped)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.ScanHandler,
                        $"[{_processorName}] StopAsync called but state is {_state}, nothing to do");
                    return;
                }

                // Captured under the lock so this caller awaits the completion of this stop, even
                // if a later Start replaces the field.
                stopTcs = _stopTcs;
                // A second caller repeats no writer completion or cancellation. Its
                // waitForCompletion only decides whether it polls for running tasks itself.
                if (_state == ProcessorState.Stopping)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.ScanHandler,
                        $"[{_processorName}] StopAsync called while already stopping, waiting for completion");

                    dispatcherTask = _dispatcherTask;
                    globalCts = _globalCts;
                }
                else
                {
                    _state = ProcessorState.Stopping;
                    dispatcherTask = _dispatcherTask;
                    globalCts = _globalCts;

                    NLogHelper.LogInfo(
                        LogModuleType.ScanHandler,
                        $"[{_processorName}] TaskProcessor stopping... (waitForCompletion={waitForCompletion}, QueuedCount={QueuedCount}, RunningCount={RunningCount})");

                    // Lets each Reader.Completion finish once its channel is empty, which
                    // ChannelsDrained needs. New items are already rejected by the state check in
                    // CreateTaskItem.
                    CompleteWriters();
                    // Wakes the dispatcher with no item so it re-checks ChannelsDrained instead of
                    // waiting for an enqueue that will never come.
                    _itemSignal?.Release();

                    if (!waitForCompletion)
                    {
                        // The order matters. The global cancel makes the dispatcher's waits throw
                        // and reaches running actions. Per-item cancel covers items still stored.
                        // Dropping the queue brings QueuedCount to zero.
                        globalCts?.Cancel();
                        CancelAllStoredTasks();
                        DropQueuedTasks();
                    }
                }
            }

            // Wake the dispatcher so it can observe the non-waiting shutdown path.
            if (_state == ProcessorState.Stopping && !waitForCompletion)
            {
                _itemSignal?.Release();
            }

            // Wait for dispatcher to finish
            if (dispatcherTask != null)
            {
                try
                {
                    await dispatcherTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.ScanHandler,
                        $"[{_processorName}] Dispatcher task canceled during stop: {ex.Message}");
                }
            }

            // Wait for all running tasks to complete
            if (waitForCompletion)
            {
                // When not waiting, running tasks finish later on their own, and the last one
                // disposes the shared resources through DisposeStoppedResourcesIfPossible.
                await WaitForRunningTasksAsync().ConfigureAwait(false);
            }

            lock (_stateLock)
            {
                // Only the first caller to get here moves the state to Stopped. The others find it
                // already set and just await stopTcs.
                if (_state == ProcessorState.Stopping)
                {
                    _state = ProcessorState.Stopped;
                    // The source runs continuations asynchronously, so other awaiting StopAsync
                    // callers do not resume inside this lock.
                    stopTcs.TrySetResult();
                    // Does nothing while tasks are still running. Disposal then falls to the last
                    // ExecuteTaskAsync to finish.
                    DisposeStoppedResourcesIfPossible();
                }
            }

            await stopTcs.Task.ConfigureAwait(false);
            NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] TaskProcessor stopped");
        }

        /// <summary>
        /// Enqueues a task for execution.
        /// </summary>
        /// <param name="action">The asynchronous action to execute.</param>
        /// <param name="priority">The priority of the task (default is Normal).</param>
        /// <returns>Task identifier that can be used for cancellation.</returns>
        /// <exception cref="ArgumentNullException">Thrown if action is null.</exception>
        public Guid Enqueue(Func<Task> action, TaskPriority priority = TaskPriority.Normal)
        {
            ArgumentNullException.ThrowIfNull(action);
            // The wrapper ignores the token, so once this action has started, cancellation cannot
            // stop it. TryCancel only prevents it from starting.
            return Enqueue(_ => action(), priority, CancellationToken.None);
        }

        /// <summary>
        /// Enqueues a cancellable task for execution.
        /// </summary>
        /// <param name="action">The asynchronous action to execute, receiving a task-specific cancellation token.</param>
        /// <param name="priority">The priority of the task.</param>
        /// <param name="cancellationToken">Cancellation token for the enqueue operation and combined with task cancellation.</param>
        /// <returns>Task identifier that can be used for cancellation.</returns>
        public Guid Enqueue(
            Func<CancellationToken, Task> action,
            TaskPriority priority = TaskPriority.Normal,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(action);

            // Throws unless Running. The item is stored before the write, so every failed write
            // must remove it again.
            var taskItem = CreateTaskItem(action, priority, cancellationToken);

            // TryWrite never waits. A full bounded channel fails here whatever DropNewestWhenFull
            // says, and only EnqueueAsync can wait for space.
            if (!_priorityChannels[GetPriorityIndex(priority)].Writer.TryWrite(taskItem))
            {
                RemoveAndDispose(taskItem);
                NLogHelper.LogError($"[{_processorName}] Failed to enqueue task {taskItem.Id}. Channel is full or closed (capacity={_options.BoundedCapacity})");
                throw new InvalidOperationException("Failed to enqueue task. Channel is full or closed.");
            }

            IncrementQueuedCount();
            // One release per queued item keeps the signal count at least the number of items.
            SignalItemAvailable();

            LogTaskChurn($"[{_processorName}] Task {taskItem.Id} enqueued with priority {priority} (Queued: {QueuedCount}, Running: {RunningCount})");

            return taskItem.Id;
        }

        /// <summary>
        /// Enqueues a task for execution asynchronously with optional cancellation support and priority.
        /// </summary>
        /// <param name="action">The asynchronous action to execute.</param>
        /// <param name="priority">The priority of the task.</param>
        /// <param name="cancellationToken">Optional cancellation token for the enqueue operation and combined with task cancellation.</param>
        /// <returns>Task identifier that can be used for cancellation.</returns>
        public async Task<Guid> EnqueueAsync(
            Func<CancellationToken, Task> action,
            TaskPriority priority = TaskPriority.Normal,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(action);

            var taskItem = CreateTaskItem(action, priority, cancellationToken);
            var channel = _priorityChannels[GetPriorityIndex(priority)];

            try
            {
                // Rejects the new item rather than waiting for space.
                if (_options.DropNewestWhenFull)
                {
                    if (!channel.Writer.TryWrite(taskItem))
                    {
                        throw new InvalidOperationException("Failed to enqueue task. Channel is full or closed.");
                    }
                }
                else
                {
                    // Waits for space. Cancelling the token ends the wait with
                    // OperationCanceledException, and the catch below removes the item.
                    await channel.Writer.WriteAsync(taskItem, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ScanHandler, $"[{_processorName}] EnqueueAsync failed for task {taskItem.Id}", ex);
                // Runs on any failure, so the store never keeps an item that was never queued.
                RemoveAndDispose(taskItem);
                throw;
            }

            IncrementQueuedCount();
            SignalItemAvailable();

            LogTaskChurn($"[{_processorName}] Task {taskItem.Id} enqueued with priority {priority} (Queued: {QueuedCount}, Running: {RunningCount})");

            return taskItem.Id;
        }

        /// <summary>
        /// Enqueues a task for execution with state object support and priority.
        /// </summary>
        /// <typeparam name="T">Type of the state object.</typeparam>
        /// <param name="action">The asynchronous action to execute.</param>
        /// <param name="state">State object passed to the action.</param>
        /// <param name="priority">The priority of the task.</param>
        /// <returns>Task identifier that can be used for cancellation.</returns>
        public Guid Enqueue<T>(Func<T, Task> action, T state, TaskPriority priority = TaskPriority.Normal)
        {
            ArgumentNullException.ThrowIfNull(action);

            // State is captured in the closure. The cancellation token is ignored, as in the
            // parameterless overload.
            return Enqueue(_ => action(state), priority, CancellationToken.None);
        }

        /// <summary>
        /// Attempts to cancel a task by its identifier.
        /// </summary>
        /// <param name="taskId">Task identifier to cancel.</param>
        /// <returns>True if the task was found and cancellation requested; otherwise, false.</returns>
        public bool TryCancel(Guid taskId)
        {
            if (_taskStore.TryGetValue(taskId, out var taskItem))
            {
                // A queued item is skipped when dequeued. A running item has its linked token
                // cancelled, which only matters if the action watches that token.
                taskItem.CancellationTokenSource.Cancel();
                LogTaskChurn($"[{_processorName}] Task {taskId} cancellation requested");
                // This extra wake-up has no item behind it. The dispatcher then finds nothing,
                // gives back the worker slot and loops.
                SignalItemAvailable();
                return true;
            }

            NLogHelper.LogWarn(LogModuleType.ScanHandler, $"[{_processorName}] TryCancel failed: Task {taskId} not found");
            return false;
        }

        private TaskItem CreateTaskItem(
            Func<CancellationToken, Task> action,
            TaskPriority priority,
            CancellationToken cancellationToken)
        {
            // Rejects enqueues in every other state, including Stopping.
            if (_state != ProcessorState.Running)
            {
                throw new InvalidOperationException("TaskProcessor is not running.");
            }

            var taskItem = new TaskItem(action, priority, cancellationToken);
            _taskStore[taskItem.Id] = taskItem;
            return taskItem;
        }

        /// <summary>
        /// Dispatcher loop that reads from the task channel and launches execution.
        /// </summary>
        private async Task DispatcherLoopAsync(CancellationToken cancellationToken)
        {
            NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] DispatcherLoop started");

            try
            {
                while (true)
                {
                    // Local copies, because Dispose and DisposeStoppedResourcesIfPossible set the
                    // fields to null.
                    var semaphore = _itemSignal;
                    var workerSemaphore = _concurrencySemaphore;
                    // Exits before waiting when the stop has already emptied and closed every
                    // channel.
                    if (semaphore == null || workerSemaphore == null || ChannelsDrained())
                    {
                        break;
                    }

                    // Wait for a task to be available
                    await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

                    // Checked again after waking, because the stop signal arrives without an item.
                    if (ChannelsDrained())
                    {
                        break;
                    }

                    // Wait for concurrency capacity
                    await workerSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

                    // Dequeues only after a worker slot is held, so it takes the highest priority
                    // item present now rather than the one present when the loop woke.
                    if (!TryDequeueWithPriority(out var taskItem))
                    {
                        // No task available (possible race), release and continue
                        workerSemaphore.Release();
                        continue;
                    }

                    // Cancelled while still queued: never run, and reported through TaskFailed
                    // with an OperationCanceledException.
                    if (taskItem.CancellationTokenSource.IsCancellationRequested)
                    {
                        CompleteCanceledQueuedTask(taskItem);
                        workerSemaphore.Release();
                        continue;
                    }

                    // Counted before Task.Run, so RunningCount never shows zero in the gap before
                    // the task starts.
                    var currentRunning = Interlocked.Increment(ref _runningCount);
                    var globalToken = _globalCts?.Token ?? CancellationToken.None;

                    // Not awaited; ExecuteTaskAsync catches every exception. The semaphore passed
                    // is the instance this loop took the slot from, so the release goes back to
                    // that same instance.
                    _ = Task.Run(() => ExecuteTaskAsync(taskItem, workerSemaphore, globalToken, currentRunning), CancellationToken.None);
                }
            }
            catch (OperationCanceledException ex)
            {
                // The normal exit after a non-waiting stop, when the global token cancels a wait.
                NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] DispatcherLoop cancelled: {ex.Message}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[{_processorName}] DispatcherLoop encountered an error: {ex}");
            }

            NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] DispatcherLoop ended");
        }

        /// <summary>
        /// Executes a single task with proper error handling and cleanup.
        /// </summary>
        private async Task ExecuteTaskAsync(
            TaskItem item,
            SemaphoreSlim semaphore,
            CancellationToken globalToken,
            int currentRunning)
        {
            LogTaskChurn($"[{_processorName}] Task {item.Id} started (Priority: {item.Priority}, Running: {currentRunning})");

            try
            {
                // Either a per-item cancel or the global cancel reaches the action through this
                // one token.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    item.CancellationTokenSource.Token,
                    globalToken);

                // Cancelled between dequeue and start: the action is not invoked and the task is
                // reported as failed.
                linkedCts.Token.ThrowIfCancellationRequested();

                await item.Action(linkedCts.Token).ConfigureAwait(false);

                LogTaskChurn($"[{_processorName}] Task {item.Id} completed successfully");
                RaiseTaskCompleted(new TaskCompletedEventArgs(item.Id));
            }
            catch (OperationCanceledException ex)
            {
                LogTaskChurn($"[{_processorName}] Task {item.Id} was cancelled");
                RaiseTaskFailed(new TaskFailedEventArgs(item.Id, ex));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[{_processorName}] Task {item.Id} failed: {ex.Message}");
                RaiseTaskFailed(new TaskFailedEventArgs(item.Id, ex));
            }
            finally
            {
                // Decremented before the release and before DisposeStoppedResourcesIfPossible, so
                // the last task to finish sees zero and disposes the resources.
                var finalRunning = Interlocked.Decrement(ref _runningCount);
                RemoveAndDispose(item);
                semaphore.Release();
                LogTaskChurn($"[{_processorName}] Task {item.Id} finalized (Running: {finalRunning}, Queued: {QueuedCount})");
                DisposeStoppedResourcesIfPossible();
            }
        }

        /// <summary>
        /// Strict priority: normal runs only when high is empty, and low only when both are empty,
        /// so a steady high load can starve lower priorities.
        /// </summary>
        private bool TryDequeueWithPriority(out TaskItem taskItem)
        {
            if (_priorityChannels[2].Reader.TryRead(out taskItem))
            {
                DecrementQueuedCount();
                LogTaskChurn($"[{_processorName}] Dequeued HIGH priority task {taskItem.Id}");
                return true;
            }

            if (_priorityChannels[1].Reader.TryRead(out taskItem))
            {
                DecrementQueuedCount();
                LogTaskChurn($"[{_processorName}] Dequeued NORMAL priority task {taskItem.Id}");
                return true;
            }

            if (_priorityChannels[0].Reader.TryRead(out taskItem))
            {
                DecrementQueuedCount();
                LogTaskChurn($"[{_processorName}] Dequeued LOW priority task {taskItem.Id}");
                return true;
            }

            // Only satisfies the out parameter. Callers must check the return value before using
            // the item.
            taskItem = null!;
            return false;
        }

        private void CompleteCanceledQueuedTask(TaskItem taskItem)
        {
            LogTaskChurn($"[{_processorName}] Task {taskItem.Id} skipped because it was cancelled before execution");
            RemoveAndDispose(taskItem);
            // Removed before the event is raised, so a handler calling TryCancel with this id gets
            // false.
            RaiseTaskFailed(new TaskFailedEventArgs(taskItem.Id, new OperationCanceledException("Task was cancelled before execution.")));
        }

        private void CompleteWriters()
        {
            foreach (var channel in _priorityChannels)
            {
                // TryComplete does not throw when the writer is already complete.
                channel.Writer.TryComplete();
            }
        }

        private void CancelAllStoredTasks()
        {
            var cancelledCount = 0;
            foreach (var taskItem in _taskStore.Values)
            {
                // Only items not already cancelled are counted in the log figure.
                if (!taskItem.CancellationTokenSource.IsCancellationRequested)
                {
                    taskItem.CancellationTokenSource.Cancel();
                    cancelledCount++;
                }
            }

            NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] Cancelled {cancelledCount} pending tasks");
        }

        private void DropQueuedTasks()
        {
            var droppedCount = 0;

            foreach (var channel in _priorityChannels)
            {
                // Dropped items are disposed without any TaskFailed event, so subscribers never
                // hear about them.
                while (channel.Reader.TryRead(out var taskItem))
                {
                    droppedCount++;
                    DecrementQueuedCount();
                    RemoveAndDispose(taskItem);
                }
            }

            NLogHelper.LogWarn(LogModuleType.ScanHandler, $"[{_processorName}] Dropped {droppedCount} tasks from queue (waitForCompletion=false)");
        }

        /// <summary>
        /// Waits for all running tasks to complete.
        /// </summary>
        private async Task WaitForRunningTasksAsync()
        {
            var waitCycles = 0;
            // Polls every 100 ms with no time limit, so one task that never ends blocks StopAsync.
            while (RunningCount > 0)
            {
                // Simplified approach: just wait for RunningCount to be 0.
                await Task.Delay(100).ConfigureAwait(false);
                waitCycles++;

                // Logs every 10 cycles, about once per 1000 ms.
                if (waitCycles % 10 == 0)
                {
                    NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] Waiting for {RunningCount} running tasks to complete... ({waitCycles * 100}ms elapsed)");
                }
            }
        }

        private bool ChannelsDrained()
        {
            // True only while Stopping. Reader.Completion finishes only after the writer is
            // completed and the channel is empty.
            return _state == ProcessorState.Stopping &&
                QueuedCount == 0 &&
                _priorityChannels.All(channel => channel.Reader.Completion.IsCompleted);
        }

        private void SignalItemAvailable()
        {
            try
            {
                // A release after the semaphore is disposed throws ObjectDisposedException, which
                // is caught below.
                _itemSignal?.Release();
            }
            catch (ObjectDisposedException ex)
            {
                // A late enqueue/result completion can race with Dispose; ignore it.
                NLogHelper.LogDebug(
                    LogModuleType.ScanHandler,
                    $"[{_processorName}] Signal ignored because processor is disposed: {ex.Message}");
            }
        }

        private void RemoveAndDispose(TaskItem taskItem)
        {
            // Only the caller that wins TryRemove disposes the token source, so it is disposed
            // once even when the dispatcher, the drop path and Dispose race.
            if (_taskStore.TryRemove(taskItem.Id, out _))
            {
                taskItem.CancellationTokenSource.Dispose();
            }
        }

        private void DisposeStoppedResourcesIfPossible()
        {
            // Running tasks still release the worker semaphore, so disposal waits until none
            // remain.
            if (_state != ProcessorState.Stopped || RunningCount > 0)
            {
                return;
            }

            _globalCts?.Dispose();
            _globalCts = null;

            _concurrencySemaphore?.Dispose();
            _concurrencySemaphore = null;

            _itemSignal?.Dispose();
            _itemSignal = null;
        }

        private void RaiseTaskCompleted(TaskCompletedEventArgs args)
        {
            RaiseEvent(TaskCompleted, args, nameof(TaskCompleted));
        }

        private void RaiseTaskFailed(TaskFailedEventArgs args)
        {
            RaiseEvent(TaskFailed, args, nameof(TaskFailed));
        }

        private void RaiseEvent<TArgs>(EventHandler<TArgs>? handlers, TArgs args, string eventName)
            where TArgs : EventArgs
        {
            if (handlers is null)
            {
                return;
            }

            // Each handler is called on its own, so one that throws does not stop the others or
            // fault the worker. Handlers run on a worker thread.
            foreach (EventHandler<TArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(
                        LogModuleType.ScanHandler,
                        $"[{_processorName}] {eventName} subscriber failed",
                        ex);
                }
            }
        }

        private void IncrementQueuedCount()
        {
            Interlocked.Increment(ref _queuedCount);
        }

        private void DecrementQueuedCount()
        {
            Interlocked.Decrement(ref _queuedCount);
        }

        private void LogTaskChurn(string message)
        {
            if (_options.LogTaskChurnAtInfoLevel)
            {
                NLogHelper.LogInfo(LogModuleType.ScanHandler, message);
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.ScanHandler, message);
            }
        }

        private Channel<TaskItem>[] CreatePriorityChannels()
        {
            var channels = new Channel<TaskItem>[PriorityCount];
            for (var i = 0; i < PriorityCount; i++)
            {
                // The capacity applies to each channel. For example, 1000 allows up to 3000 queued
                // items in total; 0 makes the channels unbounded. With FullMode Wait, TryWrite
                // returns false when a channel is full.
                channels[i] = _options.BoundedCapacity > 0
                    ? Channel.CreateBounded<TaskItem>(new BoundedChannelOptions(_options.BoundedCapacity)
                    {
                        FullMode = BoundedChannelFullMode.Wait,
                        SingleReader = true,
                        SingleWriter = false
                    })
                    : Channel.CreateUnbounded<TaskItem>(new UnboundedChannelOptions
                    {
                        SingleReader = true,
                        SingleWriter = false
                    });
            }
            return channels;
        }

        private static TaskCompletionSource CreateTaskCompletionSource()
        {
            // TrySetResult is called inside _stateLock, so continuations must not run inline
            // there.
            return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static int GetPriorityIndex(TaskPriority priority)
        {
            // The enum values must be 0, 1 and 2, with 2 meaning high, to line up with the
            // channels.
            var index = (int)priority;
            if (index < 0 || index >= PriorityCount)
            {
                throw new ArgumentOutOfRangeException(nameof(priority), priority, "Unsupported task priority.");
            }

            return index;
        }

        private static void ValidateOptions(TaskProcessorOptions options)
        {
            if (options.WorkerCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), options.WorkerCount, "WorkerCount must be greater than zero.");
            }

            if (options.BoundedCapacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), options.BoundedCapacity, "BoundedCapacity cannot be negative.");
            }
        }

        /// <summary>
        /// Releases all resources by stopping the processor and cancelling all running tasks.
        /// </summary>
        /// <remarks>
        /// Safe to call multiple times. Subsequent calls are ignored.
        /// This method blocks for up to 5 seconds waiting for the processor to stop.
        /// Call StopAsync() before Dispose() if a polite shutdown period is desired.
        /// </remarks>
        public void Dispose()
        {
            // Only the first call goes on; concurrent and later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return; // Already disposed
            }

            NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] TaskProcessor disposing...");

            // Stop the processor synchronously (best effort)
            if (_state == ProcessorState.Running || _state == ProcessorState.Stopping)
            {
                // The result of Wait is ignored. After 5 seconds, disposal goes ahead even if the
                // stop has not finished.
                _ = StopAsync(waitForCompletion: false).Wait(TimeSpan.FromSeconds(5));
            }

            // Release or cancel all remaining tasks
            if (RunningCount == 0)
            {
                // With nothing running, leftover items are disposed here. Otherwise they are only
                // cancelled, and running tasks remove themselves when they finish.
                foreach (var taskItem in _taskStore.Values.ToArray())
                {
                    RemoveAndDispose(taskItem);
                }

                _taskStore.Clear();
            }
            else
            {
                CancelAllStoredTasks();
            }

            // Dispose cancellation tokens
            _globalCts?.Dispose();
            _globalCts = null;

            // Dispose synchronization primitives
            _concurrencySemaphore?.Dispose();
            _concurrencySemaphore = null;

            _itemSignal?.Dispose();
            _itemSignal = null;

            GC.SuppressFinalize(this);
            NLogHelper.LogInfo(LogModuleType.ScanHandler, $"[{_processorName}] TaskProcessor disposed");
        }
    }

    /// <summary>
    /// Processor configuration options.
    /// </summary>
    public class TaskProcessorOptions
    {
        /// <summary>
        /// Maximum number of tasks that can execute concurrently.
        /// Default is Environment.ProcessorCount.
        /// </summary>
        public int WorkerCount { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// Maximum number of tasks that can be queued per priority.
        /// 0 means unlimited. Default is 1000.
        /// </summary>
        public int BoundedCapacity { get; set; } = 1000;

        /// <summary>
        /// If true, EnqueueAsync fails when the queue is full.
        /// If false, waits for space (default).
        /// </summary>
        public bool DropNewestWhenFull { get; set; } = false;

        /// <summary>
        /// If true, normal task start/complete/cancel diagnostics are logged at INFO.
        /// Default is false to avoid per-task log flooding in the main application.
        /// </summary>
        public bool LogTaskChurnAtInfoLevel { get; set; } = false;
    }
}
