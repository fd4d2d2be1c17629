namespace Brireria.Core.AiCommon.Progress;

/// <summary>
/// AI 美化步骤进度模式（对齐 Flutter DataModel.StepProgress）。
/// </summary>
public enum AiCommonStepProgressMode
{
    /// <summary>默认/运行中高亮当前步骤。</summary>
    Running,

    /// <summary>步骤 6 下载成品（对齐 <c>DownloadStatus.download</c>）。</summary>
    Downloading,

    /// <summary>美化失败（<c>DownloadStatus.failedBeautify</c>）。</summary>
    FailedBeautify,

    /// <summary>已完成，全部识别为 done。</summary>
    Ready,

    /// <summary>任务被用户主动取消。</summary>
    Cancelled,
}
