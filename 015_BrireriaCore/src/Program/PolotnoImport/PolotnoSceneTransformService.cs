/*
 * Imports a Polotno design JSON file as a one-scene program and reports progress at fixed
 * percentages through the options' Progress. The steps run in order: read and parse the page,
 * check the design and output sizes, ensure the page's fonts, build the scene while downloading
 * media, optionally fail on download warnings, then wrap the scene in a new program and optionally
 * save it. Expected failures return Fail results with an error code. Other exceptions are logged
 * and become IMPORT_EXCEPTION, while cancellation by the caller's token propagates.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.PolotnoImport.Font;
using Brireria.Core.Program.PolotnoImport.Media;
using Brireria.Core.Program.PolotnoImport.Model;

namespace Brireria.Core.Program.PolotnoImport;

/// <summary>
/// Polotno 设计 JSON → 节目场景：解析 → 校验 → 字体 → 媒体/转换 → 持久化。
/// </summary>
public sealed class PolotnoSceneTransformService
{
    /// <summary>
    /// 读取 JSON 文件并转换为单场景节目单。失败以 Fail 结果返回；调用方取消时抛出 OperationCanceledException。
    /// </summary>
    public async Task<PolotnoTransformResult<ImportScenePayload>> ImportSceneFromJsonAsync(
        string jsonFilePath,
        ImportSceneFromJsonOptions? options = null)
    {
        // Null options means defaults. The token is read once, so the awaits and the catch filter
        // use the same one.
        options ??= new ImportSceneFromJsonOptions();
        var ct = options.CancellationToken;
        try
        {
            Report(options, 0, "parse", PolotnoTransformPhase.Parse);
            if (string.IsNullOrWhiteSpace(jsonFilePath) || !File.Exists(jsonFilePath))
            {
                return PolotnoTransformResult<ImportScenePayload>.Fail(
                    "JSON 文件不存在: " + jsonFilePath,
                    "FILE_NOT_FOUND");
            }

            var json = await File.ReadAllTextAsync(jsonFilePath, ct).ConfigureAwait(false);
            // The parser's message and error code are passed through unchanged.
            var parsed = PolotnoStoreParser.ParseSinglePage(json);
            if (!parsed.Success)
            {
                return PolotnoTransformResult<ImportScenePayload>.Fail(parsed.ErrorMessage!, parsed.ErrorCode);
            }

            var (store, page) = parsed.Value;

            Report(options, 10, "validate", PolotnoTransformPhase.Validate);
            // Checked before the output size is derived, because the default output size copies
            // these values.
            if (store.Width <= 0 || store.Height <= 0)
            {
                return PolotnoTransformResult<ImportScenePayload>.Fail(
                    $"Polotno 稿面宽高无效 {store.Width}x{store.Height}",
                    "INVALID_STORE_SIZE");
            }

            // Without an explicit output size the program takes the design size, so the mapping
            // is 1:1.
            var outputWidth = options.OutputWidth ?? (int)Math.Round(store.Width);
            // As with the width, rounding applies only to defaults; a design width of 1919.6
            // becomes 1920, while an explicit option is used unchanged.
            var outputHeight = options.OutputHeight ?? (int)Math.Round(store.Height);
            // An explicit option may still be zero or negative, so the check is repeated after the
            // defaults are applied.
            if (outputWidth <= 0 || outputHeight <= 0)
            {
                return PolotnoTransformResult<ImportScenePayload>.Fail(
                    $"输出宽高须为正整数 {outputWidth}x{outputHeight}",
                    "INVALID_OUTPUT_SIZE");
            }

            var ctx = new PolotnoTransformContext(store.Width, store.Height, outputWidth, outputHeight);

            Report(options, 15, "fonts", PolotnoTransformPhase.Fonts);
            // The same font pipeline is passed to the builder later, and its counters feed the
            // result stats.
            var fonts = new FontPipeline(options.FontCacheDirectory);
            await fonts.EnsureFontsAsync(store, PolotnoStoreParser.CollectUsedFontFamilies(page), ct)
                .ConfigureAwait(false);

            // Media is downloaded while the elements are converted, so both share one phase band.
            Report(options, 40, "media", PolotnoTransformPhase.Media);
            // The second argument is null. The builder uses this pipeline, and its Warnings and
            // DownloadedCount are read afterwards.
            var media = new MediaPipeline(options.MediaCacheDirectory, null, options.RegisterToMediaLibrary);
            var builder = new ScenePageBuilder();
            // A blank option falls back to the file name without its extension, so
            // designs/promo.json gives promo.
            var programName = string.IsNullOrWhiteSpace(options.ProgramName)
                ? Path.GetFileNameWithoutExtension(jsonFilePath)
                : options.ProgramName;
            var scene = await builder.BuildAsync(
                    page,
                    ctx,
                    fonts,
                    media,
                    downloadResources: true,
                    new PolotnoJsonToSceneOptions { OutputWidth = outputWidth, OutputHeight = outputHeight, SceneName = programName },
                    ct)
                .ConfigureAwait(false);
            Report(options, 85, "convert", PolotnoTransformPhase.Convert);

            // MediaPipeline warns only for sources it could not obtain, so any warning there is a
            // failed asset.
            if (options.FailOnDownloadError && media.Warnings.Count > 0)
            {
                // The builder's warnings are returned as well, so the caller sees element-level
                // notes alongside the download failure.
                return PolotnoTransformResult<ImportScenePayload>.Fail(
                    "素材下载失败: " + string.Join(" | ", media.Warnings),
                    "MEDIA_DOWNLOAD_FAILED",
                    builder.Warnings);
            }

            // This scene is the program's only one, so it takes order number 0.
            scene.OrderNumber = 0;
            // A new Uuid is generated on every import, so importing the same file twice creates
            // two programs.
            var playList = new PlayListData
            {
                Uuid = Guid.NewGuid().ToString(),
                Name = programName,
                Width = outputWidth,
                Height = outputHeight,
            };
            playList.SceneItems.Add(scene);

            if (options.Persist)
            {
                Report(options, 90, "persist", PolotnoTransformPhase.Persist);
                // On success AddPlayList copies the stored total duration back onto playList, so
                // the returned program reflects the saved row.
                if (!NormalSingleton<PlayListManager>.Instance.AddPlayList(playList))
                {
                    return PolotnoTransformResult<ImportScenePayload>.Fail("节目保存失败", "PERSIST_FAILED", builder.Warnings);
                }
            }

            Report(options, 100, "complete", PolotnoTransformPhase.Complete);
            return new PolotnoTransformResult<ImportScenePayload>
            {
                Success = true,
                Value = new ImportScenePayload { SavedPlayList = playList, Scene = scene },
                Warnings = builder.Warnings,
                SkippedElementTypes = builder.SkippedElementTypes,
                Stats = new PolotnoTransformStats
                {
                    DownloadedFontCount = fonts.DownloadedCount,
                    CachedFontCount = fonts.CacheHitCount,
                    DownloadedMediaCount = media.DownloadedCount,
                },
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrows only when the caller's token was cancelled; a cancellation from any other
            // source falls to the general handler and becomes a Fail result.
            throw;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Program, $"Polotno 导入异常 path={jsonFilePath}", ex);
            // Warnings collected so far are not included here, unlike the download and persist
            // failures.
            return PolotnoTransformResult<ImportScenePayload>.Fail(ex.Message, "IMPORT_EXCEPTION");
        }
    }

    /// <summary>
    /// Progress is optional; when none is set, reporting does nothing.
    /// </summary>
    private static void Report(PolotnoTransformOptionsBase options, int percent, string message, PolotnoTransformPhase phase)
        => options.Progress?.Report(new PolotnoTransformProgress(percent, message, phase));
}
