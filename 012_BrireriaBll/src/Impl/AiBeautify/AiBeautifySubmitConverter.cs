/*
 * Converts a submit request's image and text nodes into polotno JSON for the remote service. A
 * first pass finds the image nodes that have no http(s) CloudUrl and checks that each has a
 * LocalPath. Those paths are then uploaded once, as a batch, through the OSS uploader. A second
 * pass builds the polotno nodes in request order, using each image's own URL or its upload result.
 * Any missing input, upload failure or build ArgumentException ends the conversion early with a
 * mapped error and no JSON.
 */
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Polotno;

namespace Brireria.Bll.Impl.AiBeautify;

/// <summary>
/// 统一编辑草稿 → 远端 <c>polotno</c> JSON。
/// </summary>
public sealed class AiBeautifySubmitConverter
{
    private readonly AiCommonOssUploader _ossUploader;

    /// <summary>
    /// 注入 OSS 批量上传能力。
    /// </summary>
    public AiBeautifySubmitConverter(AiCommonOssUploader ossUploader)
    {
        _ossUploader = ossUploader ?? throw new ArgumentNullException(nameof(ossUploader));
    }

    /// <summary>
    /// 将统一请求转换为远端 <c>polotno</c> JSON 字符串。
    /// <para>默认行为：本地图片会先自动走 <see cref="AiCommonOssUploader"/> 批量上传，再按上传结果组装远端节点。</para>
    /// </summary>
    /// <param name="request">统一提交请求。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>成功时返回远端可消费的 <c>polotno</c> JSON；失败时返回统一错误。</returns>
    public async Task<(string? PolotnoJson, AiCommonErrorDto? Error)> BuildPolotnoJsonAsync(AiBeautifySubmitRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Null or empty node lists are rejected before any upload happens.
        if (request.Nodes == null || request.Nodes.Count == 0)
        {
            NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】SubmitConverter nodes empty");
            return (null, AiCommonErrorPolicy.Map(-999, "nodes-empty"));
        }

        var localNeedUploadPaths = new List<string>();
        foreach (var node in request.Nodes)
        {
            if (!IsImage(node))
                continue;
            if (string.IsNullOrWhiteSpace(node.CloudUrl) || (!node.CloudUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                                                             !node.CloudUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                // A single image with neither a usable URL nor a LocalPath fails the whole
                // conversion, and nothing has been uploaded at that point.
                if (string.IsNullOrWhiteSpace(node.LocalPath))
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】SubmitConverter image-path-empty");
                    return (null, AiCommonErrorPolicy.Map(-999, "image-path-empty"));
                }

                localNeedUploadPaths.Add(node.LocalPath);
            }
        }

        var localToCloudMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (localNeedUploadPaths.Count > 0)
        {
            // Duplicates are removed case-insensitively, so "C:\a.png" and "c:\A.PNG" are uploaded
            // once. Both still resolve later, because the map uses the same comparer.
            var uniquePaths = localNeedUploadPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var upload = await _ossUploader.UploadAsync(uniquePaths, cancellationToken).ConfigureAwait(false);
            // A failed batch aborts the conversion and returns the uploader's error, or a generic
            // "oss-failed" error if it gave none.
            if (!upload.IsSuccess)
            {
                NLogHelper.LogInfo(
                    LogModuleType.Program,
                    $"【AiBeautify】OSS upload failed code={upload.Error?.Code} detail={upload.Error?.MessageKey}");
                return (null, upload.Error ?? AiCommonErrorPolicy.Map(-999, "oss-failed"));
            }

            // Only successful items go into the map, so a node whose own upload failed is caught
            // in the second pass as image-url-missing.
            localToCloudMap = upload.Items
                .Where(i => i.IsSuccess)
                .ToDictionary(i => i.LocalPath, i => i.CloudUrl, StringComparer.OrdinalIgnoreCase);
        }

        var polNodes = new List<AiCommonPolotnoNode>();
        // The second pass keeps the request order and silently drops nodes whose Kind is neither
        // image nor text.
        foreach (var node in request.Nodes)
        {
            if (IsImage(node))
            {
                // The URL check repeats the first pass, so an image with an http(s) CloudUrl never
                // uses the upload map.
                string? remote = null;
                if (!string.IsNullOrWhiteSpace(node.CloudUrl) &&
                    (node.CloudUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                     node.CloudUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    remote = node.CloudUrl;
                }
                else if (!string.IsNullOrWhiteSpace(node.LocalPath) && localToCloudMap.TryGetValue(node.LocalPath, out var cloudUrl))
                {
                    remote = cloudUrl;
                }

                if (string.IsNullOrWhiteSpace(remote))
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】SubmitConverter image-url-missing");
                    return (null, AiCommonErrorPolicy.Map(-999, "image-url-missing"));
                }

                polNodes.Add(new AiCommonPolotnoNode
                {
                    Type = "image",
                    Src = remote,
                    X = node.X,
                    Y = node.Y,
                    Width = node.Width,
                    Height = node.Height
                });
            }
            else if (IsText(node))
            {
                // A null Text becomes an empty string, and font settings are passed through only
                // for text nodes.
                polNodes.Add(new AiCommonPolotnoNode
                {
                    Type = "text",
                    Text = node.Text ?? string.Empty,
                    X = node.X,
                    Y = node.Y,
                    Width = node.Width,
                    Height = node.Height,
                    FontFamily = node.FontFamily,
                    FontSize = node.FontSize
                });
            }
        }

        try
        {
            // Only an ArgumentException from BuildJson is turned into an error, with its message
            // as the key; other exceptions still propagate to the caller.
            var json = AiCommonPolotnoFromWidgets.BuildJson(polNodes, request.CanvasWidth, request.CanvasHeight);
            return (json, null);
        }
        catch (ArgumentException ex)
        {
            NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Polotno build failed: " + ex.Message);
            return (null, AiCommonErrorPolicy.Map(-999, ex.Message));
        }
    }

    /// <summary>
    /// Kind is compared case-insensitively, so "Image" and "IMAGE" both count as images.
    /// </summary>
    private static bool IsImage(AiBeautifySubmitNode node) =>
        string.Equals(node.Kind, "image", StringComparison.OrdinalIgnoreCase);

    private static bool IsText(AiBeautifySubmitNode node) =>
        string.Equals(node.Kind, "text", StringComparison.OrdinalIgnoreCase);
}
