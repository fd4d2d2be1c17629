namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 遮罩显示模式（美化 / 改尺寸共用）。</summary>
public enum AiOverlayMode
{
    /// <summary>未显示。</summary>
    Hidden,

    /// <summary>云端处理中（阶段 chip + 字幕 + 计时）。</summary>
    Running,

    /// <summary>下载结果中（进度条）。</summary>
    Downloading,

    /// <summary>美化失败（重试 / 撤回）。</summary>
    FailedBeautify,

    /// <summary>结果下载失败（重新下载 / 撤回）。</summary>
    FailedDownload,

    /// <summary>首次加载结果页时的加载层。</summary>
    LoadingResult
}
