using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.Threading;

/// <summary>
/// 任务处理器接口
/// </summary>
public interface ITaskProcessor : IDisposable
{
    /// <summary>
    /// 获取当前状态
    /// </summary>
    ProcessorState State { get; }
    
    /// <summary>
    /// 获取队列中的任务数
    /// </summary>
    int QueuedCount { get; }
    
    /// <summary>
    /// 获取工作线程数
    /// </summary>
    int RunningCount { get; }
    
    /// <summary>
    /// 启动任务处理器
    /// </summary>
    void Start();
    
    /// <summary>
    /// 停止任务处理器
    /// </summary>
    Task StopAsync(bool waitForCompletion = true);
    
    /// <summary>
    /// 提交任务（同步）
    /// </summary>
    Guid Enqueue(Func<Task> action, TaskPriority priority = TaskPriority.Normal);
    
    /// <summary>
    /// 提交任务（带取消令牌）
    /// </summary>
    Guid Enqueue(Func<CancellationToken, Task> action, TaskPriority priority = TaskPriority.Normal, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 提交任务（异步）
    /// </summary>
    Task<Guid> EnqueueAsync(Func<CancellationToken, Task> action, TaskPriority priority = TaskPriority.Normal, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 提交带状态的任务
    /// </summary>
    Guid Enqueue<T>(Func<T, Task> action, T state, TaskPriority priority = TaskPriority.Normal);
    
    /// <summary>
    /// 尝试取消任务
    /// </summary>
    bool TryCancel(Guid taskId);
    
    /// <summary>
    /// 任务完成事件
    /// </summary>
    event EventHandler<TaskCompletedEventArgs>? TaskCompleted;
    
    /// <summary>
    /// 任务失败事件
    /// </summary>
    event EventHandler<TaskFailedEventArgs>? TaskFailed;
}
