/*
 * Merges rapid requests into one delayed call and runs those calls one at a time. Debounce stores
 * the latest action, its argument and the caller's SynchronizationContext, then restarts a
 * one-shot Timer. Each timer carries a generation number, so a timer that was replaced or cleared
 * does nothing when it fires. When a current timer fires, StartPending takes the pending request
 * under the lock and runs it, posting it to the captured context when there is one. If an action
 * is still running, the request waits until that action calls its completion callback, and
 * OnActionCompleted then starts it. All shared fields are read and written under _locker.
 */
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 防抖执行器：窗口期内多次请求只执行最后一次；动作串行执行，
/// 上一个动作调用完成回调之前，新的动作排队等待（仍只保留最后一次）。
/// 动作在发起请求时的同步上下文（UI 线程）上执行，无上下文时在计时线程上执行。
/// </summary>
public class ActionDebouncer<T> : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly object _locker = new();
    private Timer _timer;
    private Action<T, Action> _pendingAction;
    private T _pendingParam;
    private SynchronizationContext _pendingContext;
    /// <summary>
    /// True only after the delay for the current pending request has elapsed, so finishing a
    /// running action never starts a request whose window is still open.
    /// </summary>
    private bool _pendingDue;
    private bool _isRunning;
    private bool _disposed;
    /// <summary>
    /// Debounce and Clear both increment this. A timer callback acts only if its captured value
    /// still matches: after two Debounce calls the value is 2, so the first timer sees 1 != 2 and
    /// returns.
    /// </summary>
    private long _generation;

    /// <summary>
    /// 最近一次被接受的请求参数（用于忽略重复值）
    /// </summary>
    private T _lastValue;

    /// <param name="delay">防抖窗口</param>
    /// <param name="initialValue">初始“上一次值”，用于 ignoreSameValue 比较</param>
    public ActionDebouncer(TimeSpan delay, T initialValue = default)
    {
        _delay = delay;
        _lastValue = initialValue;
    }

    /// <summary>
    /// 请求执行动作。动作的第二个参数为完成回调，动作结束后必须调用一次。
    /// </summary>
    /// <param name="action">动作（参数, 完成回调）</param>
    /// <param name="param">参数</param>
    /// <param name="ignoreSameValue">为 true 时，参数与上一次请求的值相同则忽略本次请求</param>
    public void Debounce(Action<T, Action> action, T param = default, bool ignoreSameValue = false)
    {
        lock (_locker)
        {
            if (_disposed)
            {
                return;
            }

            // The comparison is against the last accepted request, or initialValue before any
            // request, not against the last executed one.
            if (ignoreSameValue && EqualityComparer<T>.Default.Equals(param, _lastValue))
            {
                return;
            }

            _lastValue = param;
            _pendingAction = action;
            _pendingParam = param;
            _pendingContext = SynchronizationContext.Current;
            // A new request always restarts the full window, even when it replaces a request that
            // was already due and waiting behind a running action.
            _pendingDue = false;
            _timer?.Dispose();
            var generation = ++_generation;
            // A period of InfiniteTimeSpan makes the timer fire once.
            _timer = new Timer(_ => OnTimerElapsed(generation), null, _delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// 丢弃尚未执行的请求（正在执行的动作不受影响）
    /// </summary>
    public void Clear()
    {
        lock (_locker)
        {
            _timer?.Dispose();
            _timer = null;
            _generation++;
            _pendingAction = null;
            _pendingParam = default;
            _pendingContext = null;
            _pendingDue = false;
        }
    }

    public void Dispose()
    {
        lock (_locker)
        {
            _disposed = true;
        }

        // _disposed is set first so later Debounce calls return at once. Clear then drops the
        // pending request, and StartPending refuses to start anything after disposal.
        Clear();
    }

    private void OnTimerElapsed(long generation)
    {
        lock (_locker)
        {
            // 已被更新的请求或 Clear 取代
            if (generation != _generation)
            {
                return;
            }

            _pendingDue = true;
        }

        // Runs outside the lock, so the action is never invoked while _locker is held.
        StartPending();
    }

    private void StartPending()
    {
        Action<T, Action> action;
        T param;
        SynchronizationContext context;
        lock (_locker)
        {
            if (_disposed || _pendingAction == null || !_pendingDue)
            {
                return;
            }

            if (_isRunning)
            {
                // 等上一个动作完成后再执行
                return;
            }

            action = _pendingAction;
            param = _pendingParam;
            context = _pendingContext;
            _pendingAction = null;
            _pendingParam = default;
            _pendingContext = null;
            _pendingDue = false;
            // The pending slot is emptied before the lock is released, so a Debounce call made
            // during the run becomes the next pending request rather than being lost.
            _isRunning = true;
        }

        // Each run has its own flag, so a late or repeated completion from an earlier run cannot
        // finish a later one.
        var completed = 0;

        void Completed()
        {
            // 多次回调只生效一次
            if (Interlocked.Exchange(ref completed, 1) == 0)
            {
                OnActionCompleted();
            }
        }

        void Run()
        {
            try
            {
                action(param, Completed);
            }
            catch (Exception e)
            {
                NLogHelper.LogError("ActionDebouncer action exception", e);
                // A throwing action counts as completed. If it had already called the callback
                // before throwing, the Interlocked guard ignores this second call.
                Completed();
            }
        }

        if (context != null)
        {
            // Post is asynchronous, so Run executes later on the context's thread. Any exception
            // from the action is handled inside Run.
            context.Post(_ => Run(), null);
        }
        else
        {
            // Without a context, Run executes on the timer thread, or on whichever thread invoked
            // the completion callback when the request was started from OnActionCompleted.
            Run();
        }
    }

    private void OnActionCompleted()
    {
        lock (_locker)
        {
            _isRunning = false;
        }

        // Starts a request that became due while the previous action was running. It does nothing
        // if none is due.
        StartPending();
    }
}
