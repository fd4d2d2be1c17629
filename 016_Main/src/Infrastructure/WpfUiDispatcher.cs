/*
 * Adapts a WPF Dispatcher to IUiDispatcher so callers can run work on the UI thread by blocking,
 * by fire-and-forget, or by awaiting a task. Each method that takes a delegate first null-checks
 * it. The InvokeAsync overloads then return a cancelled task for an already-cancelled token. Next,
 * IsDispatcherAvailable decides shutdown handling: paths with no result log and skip, while paths
 * that must return a value throw or return a faulted task. On the UI thread, Invoke, Invoke<T> and
 * the Action and Func<T> InvokeAsync overloads run the delegate inline, so priority is ignored
 * there. Tasks nobody receives go through ObserveFaulted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Threading;

namespace Main.Infrastructure
{
    public sealed class WpfUiDispatcher : IUiDispatcher
    {
        /// <summary>
        /// The UI thread's dispatcher; every thread check, shutdown check and queued call goes
        /// through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        public WpfUiDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// True only when the calling thread owns the dispatcher.
        /// </summary>
        public bool IsOnUiThread() => _dispatcher.CheckAccess();

        public void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
        {
            ArgumentNullException.ThrowIfNull(action);

            // 宿主进程退出期（如其它线程 Environment.Exit）调度任务并等待会被 DisableProcessing 拦截，
            // 直接静默跳过以防窗口关闭异常。
            if (!IsDispatcherAvailable())
            {
                NLogHelper.LogDebug(LogModuleType.Core, "WpfUiDispatcher.Invoke(Action) skipped: UI dispatcher unavailable (shutting down).");
                return;
            }

            try
            {
                // Running inline here means the action executes before any work already queued,
                // whatever priority was asked for.
                if (_dispatcher.CheckAccess())
                {
                    action();
                }
                else
                {
                    // Blocks the calling thread until the UI thread has run the action; an
                    // exception from the action surfaces here and reaches the catch below.
                    _dispatcher.Invoke(action, ToDispatcherPriority(priority));
                }
            }
            catch (System.Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Base, "WpfUiDispatcher.Invoke(Action) GeneralError", ex);
                // The error is logged and then rethrown, so callers still see the failure, unlike
                // in Post.
                throw;
            }
        }

        public T Invoke<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal)
        {
            ArgumentNullException.ThrowIfNull(func);

            // 同步获取结果必须阻塞等待调度，该路径本身就不适用于“窗口关闭期”的场景
            // （有调用线程会永久等待已被拦截的任务），因此保留显式抛出。
            if (!IsDispatcherAvailable())
            {
                // A blocking call that must return a value cannot be skipped quietly, so shutdown
                // is reported as an exception.
                throw new InvalidOperationException("WpfUiDispatcher.Invoke<T> failed: UI dispatcher unavailable (has shutdown). Use Post or Invoke(Action) for fire-and-forget work that may run near shutdown.");
            }

            if (_dispatcher.CheckAccess())
            {
                // Inline call on the UI thread; exceptions from func propagate unlogged.
                return func();
            }

            return _dispatcher.Invoke(func, ToDispatcherPriority(priority));
        }

        public void Post(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
        {
            ArgumentNullException.ThrowIfNull(action);

            // 与 Invoke(Action) 语义一致，在宿主退出期视为预期忽略而静默跳过。
            if (!IsDispatcherAvailable())
            {
                NLogHelper.LogDebug(LogModuleType.Core, "WpfUiDispatcher.Post skipped: UI dispatcher unavailable (shutting down).");
                return;
            }

            try
            {
                // The queued operation's task is not returned, so ObserveFaulted is the only place
                // its failures are logged. The catch below only sees errors raised while
                // scheduling, and it swallows them, so Post does not throw after the null check.
                ObserveFaulted(_dispatcher.InvokeAsync(action, ToDispatcherPriority(priority)).Task, "Post");
            }
            catch (System.Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Base, "WpfUiDispatcher.Post GeneralError", ex);
            }
        }

        public Task InvokeAsync(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(action);

            if (cancellationToken.IsCancellationRequested)
            {
                // An already-cancelled token gives a cancelled task without touching the
                // dispatcher, even during shutdown.
                return Task.FromCanceled(cancellationToken);
            }

            // HasShutdownStarted 后跳过调度，返回已完成 Task。
            if (!IsDispatcherAvailable())
            {
                NLogHelper.LogDebug(LogModuleType.Core, "WpfUiDispatcher.InvokeAsync(Action) skipped: UI dispatcher unavailable (shutting down).");
                // Awaiting callers get success here and cannot tell that the action was skipped.
                return Task.CompletedTask;
            }

            if (_dispatcher.CheckAccess())
            {
                try
                {
                    // Inline execution turns exceptions into a faulted task instead of throwing,
                    // so callers see failures the same way as on the queued path.
                    action();
                    return Task.CompletedTask;
                }
                catch (System.Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Base, "WpfUiDispatcher.InvokeAsync(Action) GeneralError", ex);
                    return Task.FromException(ex);
                }
            }

            try
            {
                // The token goes to the dispatcher along with the mapped priority.
                var task = _dispatcher.InvokeAsync(action, ToDispatcherPriority(priority), cancellationToken).Task;
                // The task is both observed and returned, so a fault is logged even when the
                // caller also awaits it.
                ObserveFaulted(task, "InvokeAsync");
                return task;
            }
            catch (System.Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Base, "WpfUiDispatcher.InvokeAsync(Action) GeneralError", ex);
                return Task.FromException(ex);
            }
        }

        public Task<T> InvokeAsync<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(func);

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<T>(cancellationToken);
            }

            // HasShutdownStarted 后返回已完成 Faulted Task（保持 IUiDispatcher 接口无新增成员）。
            if (!IsDispatcherAvailable())
            {
                // Unlike the Action overload, no T can be produced after shutdown, so a faulted
                // task is returned instead of a completed one.
                return Task.FromException<T>(new InvalidOperationException("WpfUiDispatcher.InvokeAsync<T>(Func<T>) failed: UI dispatcher unavailable (has shutdown). Use Post for fire-and-forget work that may run near shutdown."));
            }

            if (_dispatcher.CheckAccess())
            {
                try
                {
                    // The result or the exception is wrapped in a finished task; this path does no
                    // logging, unlike the Action overload.
                    return Task.FromResult(func());
                }
                catch (System.Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }

            // This task is not passed to ObserveFaulted, so its faults reach only the caller that
            // awaits it.
            return _dispatcher.InvokeAsync(func, ToDispatcherPriority(priority), cancellationToken).Task;
        }

        public Task InvokeAsync(Func<Task> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(func);

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }

            // HasShutdownStarted 后跳过调度。
            if (!IsDispatcherAvailable())
            {
                NLogHelper.LogDebug(LogModuleType.Core, "WpfUiDispatcher.InvokeAsync(Func<Task>) skipped: UI dispatcher unavailable (shutting down).");
                return Task.CompletedTask;
            }

            // The lambda returns the inner Task, so the dispatcher yields a Task<Task>. Unwrap
            // gives a task that finishes when the async work finishes, not when it first yields.
            // There is no inline branch, so this is queued even when called on the UI thread.
            return _dispatcher.InvokeAsync(() => func(), ToDispatcherPriority(priority), cancellationToken).Task.Unwrap();
        }

        public Task<T> InvokeAsync<T>(Func<Task<T>> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(func);

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<T>(cancellationToken);
            }

            if (!IsDispatcherAvailable())
            {
                return Task.FromException<T>(new InvalidOperationException("WpfUiDispatcher.InvokeAsync<T>(Func<Task<T>>) failed: UI dispatcher unavailable (has shutdown). Use Post for fire-and-forget work that may run near shutdown."));
            }

            // Same shape as the Func<Task> overload: Task<Task<T>> is unwrapped, and the work is
            // always queued, never run inline.
            return _dispatcher.InvokeAsync(() => func(), ToDispatcherPriority(priority), cancellationToken).Task.Unwrap();
        }

        /// <summary>探测 UI 调度器是否可用（未开始或完成关闭）。</summary>
        private bool IsDispatcherAvailable()
        {
            // Both flags are checked so that a dispatcher part way through shutdown counts as
            // unavailable, as well as one that has finished.
            return !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished;
        }

        /// <summary>对未被 await 的调度任务观察异常，记录日志后放行，防止 UnobservedTaskException 崩溃进程。</summary>
        private static void ObserveFaulted(Task task, string callerName)
        {
            // OnlyOnFaulted limits the continuation to failures, and TaskScheduler.Default keeps
            // the logging off the UI thread. Reading t.Exception marks the fault as observed.
            // GetBaseException logs the innermost exception rather than the AggregateException
            // wrapper.
            task.ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    NLogHelper.LogError(LogModuleType.Base, "WpfUiDispatcher." + callerName + " GeneralError", t.Exception.GetBaseException());
                }
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private static DispatcherPriority ToDispatcherPriority(UiDispatchPriority priority)
        {
            // Render and Input both map to Send, the highest WPF priority. Inactive maps to
            // ApplicationIdle, which runs only once the application is idle. Any unlisted value
            // falls back to Normal.
            return priority switch
            {
                UiDispatchPriority.Inactive => DispatcherPriority.ApplicationIdle,
                UiDispatchPriority.Background => DispatcherPriority.Background,
                UiDispatchPriority.Normal => DispatcherPriority.Normal,
                UiDispatchPriority.Render => DispatcherPriority.Send,
                UiDispatchPriority.Input => DispatcherPriority.Send,
                _ => DispatcherPriority.Normal
            };
        }
    }
}
