using System.Collections.Generic;

namespace Nova.GrabText
{
    /// <summary>
    /// grabtext CLI 兼容请求(新接口)。
    /// 每个 Task 对应一次 RenderHtmlContent 调用与一个输出文件(或一组分页文件)。
    /// </summary>
    public sealed class GrabTextRequest
    {
        /// <summary>grabtext.exe 路径。</summary>
        public string ExePath { get; init; } = string.Empty;

        /// <summary>多个任务,由 grabtext.exe 自己做并行调度。</summary>
        public IReadOnlyList<GrabTextTask> Tasks { get; init; } = System.Array.Empty<GrabTextTask>();

        /// <summary>并行度(1-64)。为 1 时按任务顺序执行。</summary>
        public int Parallel { get; init; } = 1;

        /// <summary>单任务 WebView 首载完成超时(毫秒)。</summary>
        public int PerTaskTimeoutMs { get; init; } = 30000;

        /// <summary>整体软超时(毫秒,0 表示不限制)。</summary>
        public int OverallTimeoutMs { get; init; } = 0;

        /// <summary>全局兜底分页上限。</summary>
        public int MaxPages { get; set; } = 1000;

        /// <summary>日志目录(为空时由 grabtext 自行决定)。</summary>
        public string? LogPath { get; init; }

        /// <summary>工作目录。</summary>
        public string? WorkingDirectory { get; init; }

        /// <summary>自动创建输出目录。</summary>
        public bool EnsureOutputDirectory { get; init; } = true;

        /// <summary>额外注册并等待 WebView2 可见加载的本地字体文件。</summary>
        public IReadOnlyList<string> FontFiles { get; init; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// 一个截取任务。
    /// 重叠/边距/长图等视觉处理由 grabtext.exe 在内部应用。
    /// </summary>
    public sealed class GrabTextTask
    {
        /// <summary>
        /// 可选的任务 ID。可省略,省略或为空时不会带到 grabtext,
        /// grabtext 会自动分配 <taskId>task_0</taskId>、<taskId>task_1</taskId> 等稳定 ID
        /// 并在 taskFinished/progress 事件中回写。
        /// </summary>
        public string? TaskId { get; init; }

        /// <summary>已渲染好的完整 HTML 文档内容。</summary>
        public string ContentJson { get; init; } = string.Empty;

        /// <summary>输出文件路径(单图或 {0} 模板分页)。</summary>
        public string OutputPath { get; init; } = string.Empty;
    }
}
