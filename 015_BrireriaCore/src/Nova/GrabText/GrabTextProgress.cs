using System;

namespace Nova.GrabText
{
    /// <summary>
    /// 截取执行事件(对应 grabtext 的 --json-events 输出)。
    /// Phase 反映事件类型:
    /// ready       = 进程就绪(stdin 已接收命令)
    /// taskStarted = 任务开始
    /// progress    = 单张输出进度
    /// taskFinished= 单任务结束
    /// allFinished = 全部任务结束(进程即将退出)
    /// 其余输出按 Log=日志行 上报。
    /// </summary>
    public sealed class GrabTextProgress
    {
        /// <summary>事件阶段。</summary>
        public GrabTextPhase Phase { get; init; }

        /// <summary>所属任务 ID(grabtext 自动分配时形如 task_0)。</summary>
        public string? TaskId { get; init; }

        /// <summary>当前页码(从 1 开始)。</summary>
        public int? Page { get; init; }

        /// <summary>预估总页数(可能为 -1 表示未知)。</summary>
        public int? Total { get; init; }

        /// <summary>是否成功(taskFinished/allFinished 阶段)。</summary>
        public bool? Success { get; init; }

        /// <summary>当前输出文件路径(progress/taskFinished)。</summary>
        public string? OutputPath { get; init; }

        /// <summary>解析后的可读消息。</summary>
        public string? Message { get; init; }

        /// <summary>原始 JSON 行(便于业务层做更细粒度解析/记录)。</summary>
        public string? RawLine { get; init; }

        /// <summary>事件发生时间(本地时间)。</summary>
        public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    }
}
