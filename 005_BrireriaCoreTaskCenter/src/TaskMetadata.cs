/*
 * Wraps a CustomTask with the run state a task manager keeps in memory: whether an executor has
 * the task, whether its status is a working phase, and a cancellation source the executor watches.
 * Cancelling goes through CtsCancel, so a cancel request that arrives after disposal is ignored.
 */
namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 任务在任务管理器中的运行信息：任务字段加上执行标记与取消令牌。
    /// </summary>
    public class TaskMetadata : CustomTask
    {
        /// <summary>
        /// Built from the given task through the base constructor. Each wrapper gets its own new
        /// cancellation source.
        /// </summary>
        public TaskMetadata(CustomTask task) : base(task)
        {
        }

        /// <summary>是否已交给执行器</summary>
        public bool IsExecuting { get; set; }

        /// <summary>
        /// 执行器报告的工作阶段（节目转码、文件传输、下载、命令已下发）：任务仍在进行中
        /// </summary>
        public bool IsInWorkingPhase => TaskStatus is CustomTaskStatus.TranscodingProgram or CustomTaskStatus.TransferingFile
            or CustomTaskStatus.Downloading or CustomTaskStatus.CommandSent;

        /// <summary>执行器据此取消任务</summary>
        public CancellationTokenSource Cts { get; } = new CancellationTokenSource();

        /// <summary>
        /// 请求取消；令牌已释放时什么也不做
        /// </summary>
        public void CtsCancel()
        {
            try
            {
                Cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void CtsDispose()
        {
            // Once the source is disposed, later CtsCancel calls catch the resulting exception.
            // Disposing a CancellationTokenSource a second time does nothing.
            Cts?.Dispose();
        }
    }
}
