using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.Threading;

/// <summary>
/// UI线程调度器接口
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// 判断是否运行在UI线程上
    /// </summary>
    bool IsOnUiThread();

    /// <summary>
    /// 在UI线程上执行操作（同步）
    /// </summary>
    void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal);

    /// <summary>
    /// 在UI线程上执行操作并返回结果（同步）
    /// </summary>
    T Invoke<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal);

    /// <summary>
    /// 在UI线程上异步执行操作
    /// </summary>
    void Post(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal);

    /// <summary>
    /// 在UI线程上异步执行操作
    /// </summary>
    Task InvokeAsync(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default);

    /// <summary>
    /// 在UI线程上异步执行操作并返回结果
    /// </summary>
    Task<T> InvokeAsync<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default);

    /// <summary>
    /// 在UI线程上异步执行异步任务
    /// </summary>
    Task InvokeAsync(Func<Task> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default);

    /// <summary>
    /// 在UI线程上异步执行异步任务并返回结果
    /// </summary>
    Task<T> InvokeAsync<T>(Func<Task<T>> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default);
}
