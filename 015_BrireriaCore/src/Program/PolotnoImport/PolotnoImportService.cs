/*
 * Imports a Polotno design JSON file by passing the caller's options to the scene transform
 * service and reshaping its outcome into the program-facing import result. When a progress sink is
 * supplied, transform progress is relayed to it as import progress with the same percent and
 * message. A failed transform yields a result with only the error message and warnings. A success
 * carries the saved playlist, the scene, warnings, skipped element types and resource counts, and
 * each count falls back to 0 when the transform returned no stats.
 */
using Brireria.Core.Program.PolotnoImport.Model;
using Brireria.Core.Program.PolotnoImport;

namespace Brireria.Core.Program.PolotnoImport;

/// <summary>
/// Program 侧 Polotno 导入服务：委托 <see cref="PolotnoSceneTransformService"/>。
/// </summary>
public sealed class PolotnoImportService
{
    /// <summary>
    /// A single transform service instance is reused by every import made through this object.
    /// </summary>
    private readonly PolotnoSceneTransformService _transform = new();

    public async Task<PolotnoImportResult> ImportFromFileAsync(
        string jsonFilePath,
        PolotnoImportOptions? options = null)
    {
        // Null options mean defaults, so later reads of options members never hit null.
        options ??= new PolotnoImportOptions();
        // Progress<T> calls its handler on the synchronization context captured here, or on the
        // thread pool if there is none, so reports reach the caller's sink asynchronously.
        IProgress<PolotnoTransformProgress>? transformProgress =
            options.Progress == null
                ? null
                : new Progress<PolotnoTransformProgress>(p =>
                    options.Progress.Report(new PolotnoImportProgress(p.Percent, p.Message)));

        var result = await _transform.ImportSceneFromJsonAsync(
                jsonFilePath,
                new ImportSceneFromJsonOptions
                {
                    Persist = options.Persist,
                    ProgramName = options.ProgramName,
                    FontCacheDirectory = options.FontCacheDirectory,
                    MediaCacheDirectory = options.MediaCacheDirectory,
                    CancellationToken = options.CancellationToken,
                    Progress = transformProgress
                })
            .ConfigureAwait(false);

        // On failure no scene, playlist or counts are copied, only the message and warnings.
        if (!result.Success)
        {
            return new PolotnoImportResult
            {
                Success = false,
                ErrorMessage = result.ErrorMessage,
                Warnings = result.Warnings
            };
        }

        // DownloadedImageCount is taken from the media download count, so it covers every
        // downloaded media file.
        return new PolotnoImportResult
        {
            Success = true,
            PlayList = result.Value?.SavedPlayList,
            Scene = result.Value?.Scene,
            Warnings = result.Warnings,
            SkippedElementTypes = result.SkippedElementTypes,
            DownloadedFontCount = result.Stats?.DownloadedFontCount ?? 0,
            CachedFontCount = result.Stats?.CachedFontCount ?? 0,
            DownloadedImageCount = result.Stats?.DownloadedMediaCount ?? 0
        };
    }
}
