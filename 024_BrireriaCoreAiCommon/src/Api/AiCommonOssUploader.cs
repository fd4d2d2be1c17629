/*
 * Resolves local file paths to cloud URLs one at a time through an injected pipeline, in input
 * order, and stops at the first failure. Items holds every path processed so far. On failure,
 * Error is set and Items ends at the failing path, or just before it when that path is blank.
 * Cancellation is thrown rather than returned as a result.
 */
using Brireria.Base.Log;
using Brireria.Core.AiCommon.Error;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 批量将本地路径解析为云 URL。
/// </summary>
public sealed class AiCommonOssUploader
{
    private readonly AiCommonLocalToCloudUrlPipeline _pipeline;

    public AiCommonOssUploader(AiCommonLocalToCloudUrlPipeline pipeline)
    {
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
    }

    /// <summary>逐个串行调用管线，顺序与入参一致。</summary>
    public async Task<AiCommonOssUploadResult> UploadAsync(
        IReadOnlyList<string> localFilePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(localFilePaths);

        NLogHelper.LogInfo(
            LogModuleType.AiBeautify,
            $"【AiBeautify】OssUploader start count={localFilePaths.Count}");

        // Items grow only as paths are processed, so an early stop leaves the list shorter than
        // the input.
        var items = new List<AiCommonOssUploadItem>(localFilePaths.Count);
        foreach (var path in localFilePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A blank path stops the batch without adding an item. Example: for ["a", "", "b"],
            // Items holds only "a" and Error is "local-path-empty".
            if (string.IsNullOrWhiteSpace(path))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】OssUploader empty local path");
                return new AiCommonOssUploadResult
                {
                    Items = items,
                    Error = AiCommonErrorPolicy.Map(-999, "local-path-empty"),
                };
            }

            string? cloudUrl;
            try
            {
                cloudUrl = await _pipeline(path, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】OssUploader pipeline exception path=" + path, ex);
                items.Add(new AiCommonOssUploadItem { LocalPath = path, CloudUrl = null });
                return new AiCommonOssUploadResult
                {
                    Items = items,
                    Error = AiCommonErrorPolicy.Map(-999, ex.Message),
                };
            }

            items.Add(new AiCommonOssUploadItem { LocalPath = path, CloudUrl = cloudUrl });

            // A null or blank URL counts as a failure. The item was already added, so the last
            // item's IsSuccess is false.
            if (string.IsNullOrWhiteSpace(cloudUrl))
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】OssUploader item failed path=" + path);
                return new AiCommonOssUploadResult
                {
                    Items = items,
                    Error = AiCommonErrorPolicy.Map(-999, "oss-upload-failed:" + path),
                };
            }

            NLogHelper.LogDebug(LogModuleType.AiBeautify, "【AiBeautify】OssUploader item ok path=" + path);
        }

        NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】OssUploader done count={items.Count}");
        return new AiCommonOssUploadResult { Items = items };
    }
}
