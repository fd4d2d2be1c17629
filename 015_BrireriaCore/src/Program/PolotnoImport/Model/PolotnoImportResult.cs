using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>素材列表导入的结果（与场景转换的 <see cref="PolotnoTransformResult{T}"/> 区分）。</summary>
public sealed class PolotnoImportResult
{
    /// <summary>导入是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>失败原因（Success=false 时有效）。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 构造得到的 <see cref="PlayListData"/>。
    /// </summary>
    public PlayListData? PlayList { get; init; }

    /// <summary>构造得到的 <see cref="SceneData"/>。</summary>
    public SceneData? Scene { get; init; }

    /// <summary>实际从网络下载的字体数量。</summary>
    public int DownloadedFontCount { get; init; }

    /// <summary>从缓存命中的字体数量。</summary>
    public int CachedFontCount { get; init; }

    /// <summary>实际下载的图片数量。</summary>
    public int DownloadedImageCount { get; init; }

    /// <summary>
    /// 可展示给用户的警告列表。
    /// </summary>
    public List<string> Warnings { get; init; } = [];

    /// <summary>
    /// 被跳过的元素类型集合。
    /// </summary>
    public List<string> SkippedElementTypes { get; init; } = [];
}

/// <summary>
/// 素材列表导入的选项。
/// </summary>
public sealed class PolotnoImportOptions
{
    /// <summary>
    /// 构造出的节目/场景名称，可选。
    /// </summary>
    public string? ProgramName { get; init; }

    /// <summary>是否持久化。默认 true。</summary>
    public bool Persist { get; init; } = true;

    /// <summary>字体缓存目录，可选。</summary>
    public string? FontCacheDirectory { get; init; }

    /// <summary>媒体缓存目录（图片/GIF）；null 表示 <c>%LocalAppData%\TalleDex\ImportMediaCache\</c>。</summary>
    public string? MediaCacheDirectory { get; init; }

    /// <summary>取消令牌；默认使用 <see cref="CancellationToken.None"/>。</summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>进度回调，可选。</summary>
    public IProgress<PolotnoImportProgress>? Progress { get; init; }
}

/// <summary>进度更新项（百分比 + 当前阶段文本）。</summary>
public readonly record struct PolotnoImportProgress(int Percent, string Message);
