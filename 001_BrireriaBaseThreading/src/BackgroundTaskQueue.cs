/*
 * Runs queued async work on a shared TaskProcessor and logs each failure it reports, using Info
 * for cancellations and Error for everything else. A lazily created global instance is shared
 * through Instance, and the constructor starts the processor straight away. RunAsync turns a
 * result-producing delegate into an awaitable Task<TResult>. It links the caller's token with a
 * queue-wide shutdown token, so either can cancel the result. Stopping without waiting cancels
 * that shutdown token first, and Dispose cancels it before releasing the processor.
 */
using Brireria.Base.Log;

namespace Brireria.Base.Threading;

public sealed class BackgroundTaskQueue : IDisposable
{
    private const int DefaultWorkerCount = 150;
    /// <summary>
    /// ExecutionAndPublication ensures concurrent first reads of Instance build and start only one
    /// global queue.
    /// </summary>
    private static readonly Lazy<BackgroundTaskQueue> DefaultQueue = new(() =>
        new BackgroundTaskQueue(CreateDefaultOptions(), "GlobalBackgroundTaskQueue"),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Shared by every RunAsync call as half of its linked token, so one Cancel reaches all pending
    /// result tasks.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly TaskProcessor _processor;
    /// <summary>
    /// Holds 0 or 1 and is flipped by Interlocked.Exchange in Dispose, so teardown runs once.
    /// </summary>
    private int _disposed;

    public static BackgroundTaskQueue Instance => DefaultQueue.Value;

    public BackgroundTaskQueue(TaskProcessorOptions? options = null, string queueName = nameof(BackgroundTaskQueue))
    {
        _processor = new TaskProcessor(options ?? CreateDefaultOptions(), queueName);
        _processor.TaskFailed += (_, e) =>
        {
            if (e.Exception is OperationCanceledException)
            {
                NLogHelper.LogInfo(LogModuleType.Threading, $"[{queueName}] Background task canceled TaskId={e.TaskId}: {e.Exception.Message}");
                return;
            }

            NLogHelper.LogError(LogModuleType.Threading, $"[{queueName}] Background task failed TaskId={e.TaskId}", e.Exception);
        };
        _processor.Start();
    }

    public static void StartDefault()
    {
        // Reading Instance forces the lazy constructor to run, which starts the processor.
        _ = Instance;
    }

    public static Task StopDefaultAsync(bool waitForCompletion = true)
    {
        // Avoids creating and starting the global queue only to stop it.
        if (!DefaultQueue.IsValueCreated)
        {
            return Task.CompletedTask;
        }

        return DefaultQueue.Value.StopAsync(waitForCompletion);
    }

    public int QueuedCount => _processor.QueuedCount;

    public int RunningCount => _processor.RunningCount;

    public Guid Enqueue(Func<Task> action, TaskPriority priority = TaskPriority.Normal)
    {
        ThrowIfDisposed();
        return _processor.Enqueue(action, priority);
    }

    public Guid Enqueue(Func<CancellationToken, Task> action, TaskPriority priority = TaskPriority.Normal, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _processor.Enqueue(action, priority, cancellationToken);
    }

    public Task<TResult> RunAsync<TResult>(Func<CancellationToken, TResult> action, TaskPriority priority = TaskPriority.Normal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The delegate runs on a worker inside the wrapper lambda. If it throws, the exception
        // escapes before Task.FromResult and is handled by the inner catch blocks of the async
        // overload.
        return RunAsync(token => Task.FromResult(action(token)), priority, cancellationToken);
    }

    public Task<TResult> RunAsync<TResult>(Func<CancellationToken, Task<TResult>> action, TaskPriority priority = TaskPriority.Normal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        ThrowIfDisposed();

        // RunContinuationsAsynchronously keeps the caller's awaiting code from running inline on
        // the worker or cancellation thread that completes the source.
        var completionSource = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource linkedCts;
        try
        {
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdownCts.Token);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Threading, "Failed to create background task cancellation token", ex);
            completionSource.TrySetException(ex);
            return completionSource.Task;
        }

        var linkedToken = linkedCts.Token;
        CancellationTokenRegistration registration = default;
        try
        {
            // Cancels the result as soon as either token fires, even if the item never starts. The
            // Try* calls let this callback and the worker race, and whichever completes the source
            // first wins.
            registration = linkedToken.Register(() => completionSource.TrySetCanceled(linkedToken));
            _processor.Enqueue(async token =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    var result = await action(token).ConfigureAwait(false);
                    completionSource.TrySetResult(result);
                }
                catch (OperationCanceledException ex) when (linkedToken.IsCancellationRequested)
                {
                    NLogHelper.LogInfo(LogModuleType.Threading, "Background task canceled: " + ex.Message);
                    completionSource.TrySetCanceled(linkedToken);
                    // Rethrowing hands the exception back to the processor after the result task
                    // is already settled.
                    throw;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Threading, "Background task failed while producing result", ex);
                    completionSource.TrySetException(ex);
                    throw;
                }
            }, priority, linkedToken);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Threading, "Failed to enqueue background result task", ex);
            // Nothing was queued, so the registration and linked source are released here instead
            // of after completion.
            registration.Dispose();
            linkedCts.Dispose();
            completionSource.TrySetException(ex);
            return completionSource.Task;
        }

        return WaitForCompletionAndCleanupAsync(completionSource.Task, registration, linkedCts);
    }

    public Task StopAsync(bool waitForCompletion = true)
    {
        if (!waitForCompletion)
        {
            // Cancelling first lets in-flight RunAsync work and its result tasks see cancellation
            // before the processor stops. When waiting, the shutdown token is left alone.
            _shutdownCts.Cancel();
        }

        return _processor.StopAsync(waitForCompletion);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Cancel comes before disposal, so the token is signalled before its source is disposed.
        _shutdownCts.Cancel();
        _processor.Dispose();
        _shutdownCts.Dispose();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
    }

    /// <summary>
    /// Keeps the registration and linked source alive until the result settles, then disposes them
    /// whether it succeeded, failed or was cancelled.
    /// </summary>
    private static async Task<TResult> WaitForCompletionAndCleanupAsync<TResult>(Task<TResult> task, CancellationTokenRegistration registration, CancellationTokenSource linkedCts)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        finally
        {
            registration.Dispose();
            linkedCts.Dispose();
        }
    }

    private static TaskProcessorOptions CreateDefaultOptions()
    {
        return new TaskProcessorOptions
        {
            WorkerCount = DefaultWorkerCount,
            BoundedCapacity = 0,
            DropNewestWhenFull = false
        };
    }
}
