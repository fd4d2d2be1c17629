using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// JSON 导入为场景的选项。
/// </summary>
public sealed class ImportSceneFromJsonOptions : PolotnoTransformOptionsBase
{
    /// <summary>输出画布宽度，可选。</summary>
    public int? OutputWidth { get; init; }

    /// <summary>输出画布高度，可选。</summary>
    public int? OutputHeight { get; init; }

    /// <summary>
    /// 场景名称，可选。
    /// </summary>
    public string? ProgramName { get; init; }

    /// <summary>是否持久化。默认 true。</summary>
    public bool Persist { get; init; } = true;

    /// <summary>同 <see cref="PolotnoImportOptions.FontCacheDirectory"/>。</summary>
    public string? FontCacheDirectory { get; init; }

    /// <summary>同 <see cref="PolotnoImportOptions.MediaCacheDirectory"/>。</summary>
    public string? MediaCacheDirectory { get; init; }

    /// <summary>
    /// 是否将下载并物化到工作区的文件登记到媒体库
    /// （<c>ProgramMediaHelper.ImportMediumFileInfo</c>）。
    /// 默认 true。
    /// </summary>
    public bool RegisterToMediaLibrary { get; init; } = true;

    /// <summary>
    /// 任一素材下载失败是否直接判整单失败。默认 false。
    /// </summary>
    public bool FailOnDownloadError { get; init; }
}

/// <summary>
/// JSON 导入为场景的成功载荷：
/// 既交付节目单 <see cref="PlayListData"/>，也交付 <see cref="SceneData"/>。
/// </summary>
public sealed class ImportScenePayload
{
    /// <summary>
    /// 构造得到的节目单。
    /// </summary>
    public PlayListData? SavedPlayList { get; init; }

    /// <summary>
    /// 转换得到的 <see cref="SceneData"/>。
    /// </summary>
    public SceneData? Scene { get; init; }
}
