/*
 * Runs work on a background priority queue and sends results back through the UI dispatcher. Every
 * Run and RunWithParam overload funnels into the generic RunWithParam<TResult, TParam>, which
 * queues the function on BackgroundTaskQueue.Instance at normal task priority and then passes the
 * result to the callback through ToUiDispatcher, either blocking or posted. Cancellation and
 * failures are logged inside that async void method, so callers never see an exception.
 * RunWithParamSync goes the other way, turning a callback-style function into a Task settled by
 * the first callback, a synchronous throw or the external token.
 */
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Threading;

namespace Brireria.Base.Utils.Helper;

public static class TaskAsyncHelper
{
    public static void ToUiDispatcher(Action action, bool async = false,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (async)
        {
            UiDispatcherProvider.Post(action, ToUiDispatchPriority(priority));
        }
        else
        {
            UiDispatcherProvider.Invoke(action, ToUiDispatchPriority(priority));
        }
    }

    /// <summary>
    /// The form the task manager calls: waitToComplete true blocks until the UI thread has run the
    /// action, false posts it (the opposite sense of async above).
    /// </summary>
    public static void ToUiDispatcher(Action action, bool? waitToComplete, DispatcherPriority priority)
    {
        ToUiDispatcher(action, waitToComplete != true, priority);
    }

    private static UiDispatchPriority ToUiDispatchPriority(DispatcherPriority priority)
    {
        // Only ApplicationIdle, Background and Send have their own mapping; any other value, such
        // as Render or Input, becomes Normal.
        return priority switch
        {
            DispatcherPriority.ApplicationIdle => UiDispatchPriority.Idle,
            DispatcherPriority.Background => UiDispatchPriority.Low,
            DispatcherPriority.Send => UiDispatchPriority.High,
            _ => UiDispatchPriority.Normal
        };
    }

    /// <summary>
    /// 异步执行带回调（返回 void）
    /// </summary>
    public static void RunAsync(Action action, Action? mainCallback = null,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // async is true here, so the callback is posted to the UI thread and the worker does not
        // wait for it; with no callback, nothing is dispatched.
        Run<bool>(() =>
            {
                action.Invoke();
                return true;
            },
            mainCallback == null ? null : _ => mainCallback?.Invoke(),
            true, cancellationTokenSource: cancellationTokenSource);
    }

    /// <summary>
    /// 简单异步执行（无返回值，只带回调）
    /// 
    /// ✅ 自动调用至少能保证在子线程执行；
    /// ✅ 若是在UI线程调用，可保证回调 mainCallback 在 UI 线程执行；
    /// ✅ 若不是UI线程执行，回调 mainCallback 后可手动切换到 UI 线程后再执行代码；
    /// ✅ 支持取消任务（带 cancellationToken）；
    /// ✅ 支持异常处理和日志记录；
    /// ✅ 支持任务优先级队列，确保任务执行顺序。
    /// </summary>
    public static void Run<TResult>(AsyncFunction<TResult> asyncFunction, Action<TResult>? mainCallback = null,
        bool async = false, DispatcherPriority priority = DispatcherPriority.Normal,
        CancellationTokenSource? cancellationTokenSource = null) =>
        RunWithParam((_) => asyncFunction.Invoke(), true, mainCallback, async, priority, cancellationTokenSource);

    /// <summary>
    /// useDispatcher 为 false 时回调直接在执行任务的后台线程上调用（不经 UI 线程，回调的异常同样记录）；
    /// 为 true 或 null 时同上一形式
    /// </summary>
    public static void Run<TResult>(AsyncFunction<TResult> asyncFunction, Action<TResult>? mainCallback,
        bool? useDispatcher)
    {
        // Null and true take the default path: a blocking dispatch at Normal priority.
        if (useDispatcher != false)
        {
            Run(asyncFunction, mainCallback);
            return;
        }

        // No callback is passed on, so the result never reaches the UI thread; mainCallback sees
        // it on the worker first.
        Run<bool>(() =>
        {
            var result = asyncFunction.Invoke();
            mainCallback?.Invoke(result);
            return true;
        });
    }

    /// <summary>
    /// 带参数异步执行（有参数无返回值，带回调）
    /// 
    /// ✅ 自动调用至少能保证在子线程执行；
    /// ✅ 若是在UI线程调用，可保证回调 mainCallback 在 UI 线程执行；
    /// ✅ 若不是UI线程执行，回调 mainCallback 后可手动切换到 UI 线程后再执行代码；
    /// ✅ 支持参数传递；
    /// ✅ 支持取消任务（带 cancellationToken）；
    /// ✅ 支持异常处理和日志记录；
    /// ✅ 支持任务优先级队列，确保任务执行顺序。
    /// </summary>
    public static async void RunWithParam<TResult, TParam>(AsyncFunctionWithParam<TResult, TParam> asyncFunction,
        TParam param = default, Action<TResult>? mainCallback = null, bool async = false,
        DispatcherPriority priority = DispatcherPriority.Normal,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            // With no source, CancellationToken.None makes the job uncancellable.
            var token = cancellationTokenSource?.Token ?? CancellationToken.None;

            // 使用优先级任务队列执行任务，确保任务按优先级顺序执行
            var result = await BackgroundTaskQueue.Instance
                .RunAsync(_ => asyncFunction.Invoke(param), TaskPriority.Normal, token)
                .ConfigureAwait(false);

            // After ConfigureAwait(false) this code runs off the UI thread, which is why the
            // callback is dispatched instead of called directly; since the method is async void,
            // the catches below are the only place its failures end up.
            if (mainCallback != null)
            {
                ToUiDispatcher(() => mainCallback(result), async, priority);
            }
        }
        catch (OperationCanceledException ex)
        {
            // A cancelled job ends with an info log and no callback.
            NLogHelper.LogInfo(LogModuleType.CancelEvent,
                $"TaskAsyncHelper.RunWithParam canceled: {ex.Message}");
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is logged as a skipped job at warning level, again with no
            // callback.
            NLogHelper.LogWarn(LogModuleType.CancelEvent,
                $"TaskAsyncHelper.RunWithParam skipped: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Any other exception is logged as an error and not rethrown.
            NLogHelper.LogError(LogModuleType.ExceptionHandling,
                $"TaskAsyncHelper.RunWithParam GeneralError", ex);
        }
    }


    /// <summary>
    /// 以 Closed 给出回调的形式（同 mainCallback；任务取消时不回调）。enableBusy 不改变什么（没有忙碌遮罩）
    /// </summary>
    public static void RunWithParam<TResult, TParam>(AsyncFunctionWithParam<TResult, TParam> asyncFunction,
        TParam param, bool? enableBusy, Action<TResult>? Closed,
        CancellationTokenSource? cancellationTokenSource = null) =>
        RunWithParam(asyncFunction, param, mainCallback: Closed, cancellationTokenSource: cancellationTokenSource);

    /// <summary>
    /// The form with an object parameter (it may be null), the result type taken from the function.
    /// Closed is the same as mainCallback. A cancelled task never reaches the callback, which is what
    /// shouldProcessTaskIfCanceled false asks for; enableBusy changes nothing (there is no busy mask).
    /// </summary>
    public static void RunWithParam<TResult>(AsyncFunctionWithParam<TResult, object> asyncFunction,
        object param = null, Action<TResult>? mainCallback = null, bool async = false,
        DispatcherPriority priority = DispatcherPriority.Normal,
        CancellationTokenSource? cancellationTokenSource = null,
        bool shouldProcessTaskIfCanceled = false, Action<TResult>? Closed = null, bool enableBusy = true)
    {
        // When both mainCallback and Closed are set, only mainCallback is used.
        RunWithParam<TResult, object>(asyncFunction, param, mainCallback ?? Closed, async, priority, cancellationTokenSource);
    }

    /// <summary>
    /// RunWithParamSync
    /// 带回调注册的异步转同步工具（线程安全、可取消、自动释放）
    /// ----------------------------------------------
    /// 将基于回调的异步方法转换为可返回结果的 Task。
    /// ✅ 支持取消任务（通过 CancellationToken）
    /// ✅ 支持异常捕获和传递
    /// ✅ 多次回调安全（第一次生效，后续忽略）
    /// ✅ 自动解除资源，防止泄漏
    /// </summary>
    /// <typeparam name="TResult">结果类型</typeparam>
    /// <param name="asyncFunction">回调驱动的异步函数</param>
    /// <param name="cancellationToken">外部取消令牌（可选）</param>
    /// <returns>异步任务</returns>
    public static Task<TResult> RunWithParamSync<TResult>(Action<Action<TResult>> asyncFunction,
        CancellationToken? cancellationToken = null)
    {
        var tcs = new TaskCompletionSource<TResult>();
        var cts = new CancellationTokenSource();
        CancellationTokenRegistration? reg = null;
        if (cancellationToken != null)
        {
            // On a token that is already cancelled, Register runs the callback at once, so the
            // task is Canceled before asyncFunction runs; asyncFunction is still called, and its
            // later result is dropped because TrySetResult returns false.
            reg = cancellationToken.Value.RegisterSafe(() =>
            {
                if (tcs.TrySetCanceled(cancellationToken.Value))
                {
                    NLogHelper.LogInfo(LogModuleType.CommunicationProtocol, "RunWithParamSync canceled by external token");
                }
                
                cts.Dispose();
            });
        }
        try
        {
            // 调用回调映射返回结果
            asyncFunction(res =>
            {
                try
                {
                    // Only the first settling call wins: if the token cancelled first, this result
                    // is dropped and not logged.
                    if (tcs.TrySetResult(res))
                        NLogHelper.LogInfo(LogModuleType.CommunicationProtocol,
                            $"RunWithParamSync callback received: {res}");
                }
                finally
                {
                    // Unregisters so that a later cancel of the token no longer runs the cancel
                    // callback.
                    reg?.Dispose();
                    cts.Dispose();
                }
            });
        }
        catch (Exception ex)
        {
            // A synchronous throw from asyncFunction faults the task instead of reaching the
            // caller.
            tcs.TrySetException(ex);
            reg?.Dispose();
            cts.Dispose();
        }

        // The task is returned at once; with no token it completes only when the callback or a
        // throw settles it.
        return tcs.Task;
    }

    // ==============================
    // 扩展方法：安全注册 CancellationToken 回调
    // ==============================
    private static CancellationTokenRegistration RegisterSafe(this CancellationToken token, Action callback)
    {
        try
        {
            // Only ObjectDisposedException is swallowed, whether raised inside the callback or by
            // registering; other exceptions propagate.
            return token.Register(() =>
            {
                try
                {
                    callback();
                }
                catch (ObjectDisposedException ex)
                {
                    NLogHelper.LogDebug(LogModuleType.CancelEvent, "RunWithParamSync token callback ignored after dispose: " + ex.Message);
                }
            });
        }
        catch (ObjectDisposedException ex)
        {
            NLogHelper.LogDebug(LogModuleType.CancelEvent, "RunWithParamSync token registration ignored after dispose: " + ex.Message);
            // A default registration has nothing to undo, so disposing it is harmless.
            return default;
        }
    }





    /// <summary>
    /// Both delegates return their result synchronously; the Run methods make them asynchronous by
    /// handing them to the background queue.
    /// </summary>
    public delegate TResult AsyncFunctionWithParam<out TResult, in TParam>(TParam param);

    public delegate TResult AsyncFunction<out TResult>();
}
