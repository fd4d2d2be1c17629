using System;
using System.Collections.Generic;

namespace Nova.GrabText
{
    /// <summary>
    /// grabtext 截取总结果。语义与 GrabTextRunStatus 保持一致：
    /// Completed = 进程以 exitCode 0 结束；
    /// Faulted = 进程异常退出或协议级错误；
    /// Canceled = 用户取消；
    /// TimedOut = 软超时触发。
    /// </summary>
    public sealed class GrabTextResult
    {
        /// <summary>运行状态。</summary>
        public GrabTextRunStatus Status { get; init; }

        /// <summary>进程退出码。执行进程构造阶段失败时为 0。</summary>
        public int ExitCode { get; init; }

        /// <summary>allFinished 事件中的 succeeded(协议统计)。</summary>
        public int Succeeded { get; init; }

        /// <summary>allFinished 事件中的 failed(协议统计)。</summary>
        public int Failed { get; init; }

        /// <summary>整体耗时。</summary>
        public TimeSpan Elapsed { get; init; }

        /// <summary>所有任务产出文件的并集(只含 success=true 的结果)。</summary>
        public IReadOnlyList<string> Outputs { get; init; } = Array.Empty<string>();

        /// <summary>每个任务的独立结果(与请求顺序一致)。</summary>
        public IReadOnlyList<GrabTextTaskResult> Tasks { get; init; } = Array.Empty<GrabTextTaskResult>();

        /// <summary>错误描述(协议级错误、构造失败或被取消时给出);成功时为 null。</summary>
        public string? ErrorMessage { get; init; }
    }

    /// <summary>单任务结果。由 taskFinished 事件与其相关的 progress 事件聚合而成。</summary>
    public sealed class GrabTextTaskResult
    {
        /// <summary>任务 ID。请求中为空时是 grabtext 自动分配的 task_N。</summary>
        public string TaskId { get; init; } = string.Empty;

        /// <summary>任务是否成功。</summary>
        public bool Success { get; init; }

        /// <summary>该任务产出的文件路径列表(单图或 {0} 模板分页)。</summary>
        public IReadOnlyList<string> Outputs { get; init; } = Array.Empty<string>();

        /// <summary>任务失败原因;成功时为 null。</summary>
        public string? ErrorMessage { get; init; }
    }
}
