using Brireria.Core.AiCommon.Error;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 批量上传结果封装（设计 §6.2）。
/// </summary>
public sealed class AiCommonOssUploadResult
{
    /// <summary>按入参路径顺序的上传项；全部成功时为实际 URL，任一失败时可能短于入参或含占位失败项。</summary>
    public required IReadOnlyList<AiCommonOssUploadItem> Items { get; init; } = Array.Empty<AiCommonOssUploadItem>();

    /// <summary>非 null 表示批量中止，业务方须回滚队列成员，不应提交部分成功。</summary>
    public AiCommonErrorDto? Error { get; init; }

    /// <summary>动态计算：批量上传是否全部成功（Error 为空 且 所有项 IsSuccess）。</summary>
    public bool IsSuccess => Error is null && Items.All(i => i.IsSuccess);
}
