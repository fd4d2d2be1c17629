namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 美化任务进度事件
    /// </summary>
    public sealed class AiBeautifyTaskProgressEvent
    {
        public string PlayListUuid { get; init; }

        public string PageUuid { get; init; }

        public AiBeautifyTaskProgressKind Kind { get; init; }

        /// <summary>本地步骤序号（0 为提交前/终止）</summary>
        public int StepIndex { get; init; }

        public string Title { get; init; }

        public string Subtitle { get; init; }

        /// <summary>下载进度 0~100（Downloading）</summary>
        public double DownloadPercent { get; init; }

        /// <summary>失败时的业务码</summary>
        public int? ErrorCode { get; init; }
    }
}
