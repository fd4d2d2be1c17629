namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 单次上传项（设计 §6.2）；业务方据此构造 AIDerivedOperation。
/// </summary>
public sealed class AiCommonOssUploadItem
{
    /// <summary>对应入参 localFilePath。</summary>
    public required string LocalPath { get; init; } = string.Empty;

    /// <summary>可写入 OSS 字段的 DataSource；上传失败时为 null。</summary>
    public string? CloudUrl { get; init; }

    /// <summary>动态计算：是否上传成功（CloudUrl 不为空且非空白）。</summary>
    public bool IsSuccess => !string.IsNullOrWhiteSpace(CloudUrl);
}
