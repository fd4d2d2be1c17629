/*
 * Turns an image or GIF source (a local file or an http(s) URL) into a file in the workspace media
 * folder, plus a thumbnail and an optional media-library entry. EnsureMediaAsync is the entry
 * point. Local files and cached downloads go straight to MaterializeLocalFile. Other URLs go
 * through DownloadAndMaterializeAsync, and concurrent requests for the same cache key and media
 * type share one task in _inflight. The _inflight lock also guards Warnings and DownloadedCount,
 * so the shared counters are only touched under it.
 */
using System.Diagnostics;

namespace Brireria.Core.Program.PolotnoImport.Media;

/// <summary>
/// 媒体（图片 / GIF）下载 + 物化管线。
///
/// 缓存键优先取 URL 末段文件名，命中直接用。
/// 落地后：
/// 1. 写入工作区媒体目录（以 MD5.ext 命名去重）；
/// 2. 调用 <c>ProgramMediaHelper.ImportMediumFileInfo</c> 登记；
/// 3. 调 <c>ImageHelper.GetThumbnail</c> 生成缩略图（失败不影响主流程）。
///
/// 同 URL 的请求通过 inflight 字典共享同一个下载任务。
/// </summary>
public sealed class MediaPipeline
{
    /// <summary>
    /// Download cache folder. Entries are named by BuildCacheKey plus GuessExtension, and a file
    /// here is reused instead of downloaded again.
    /// </summary>
    private readonly string _cacheDir;
    private readonly HttpClient _http;
    /// <summary>
    /// When false, files are still copied into the media folder and get thumbnails, but
    /// ImportMediumFileInfo is skipped.
    /// </summary>
    private readonly bool _registerToMediaLibrary;

    /// <summary>本次会话实际从网络下载成功的媒体数量（缓存命中不计入）。</summary>
    public int DownloadedCount { get; private set; }

    /// <summary>
    /// Maps "cacheKey|mediaType" to the running download task, case-insensitively. Its lock also
    /// serializes writes to Warnings and DownloadedCount.
    /// </summary>
    private readonly Dictionary<string, Task<MediaLocalFile?>> _inflight =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>下载/物化过程中的警告列表。</summary>
    public List<string> Warnings { get; } = [];

    public MediaPipeline(
        string? cacheDirectory = null,
        HttpClient? httpClient = null,
        bool registerToMediaLibrary = true)
    {
        // A blank or null argument falls back to a fixed subfolder under LocalApplicationData. The
        // folder is created here, so later Path.Combine and File.Move calls can assume it exists.
        _cacheDir = string.IsNullOrWhiteSpace(cacheDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalleDex", "ImportMediaCache")
            : cacheDirectory;
        Directory.CreateDirectory(_cacheDir);

        _http = httpClient ?? Font.SharedHttp.Client;
        _registerToMediaLibrary = registerToMediaLibrary;
    }

    /// <summary>
    /// 下载并物化图片。src 可为 http(s) URL 或本地绝对路径；失败返回 null。
    /// </summary>
    public Task<MediaLocalFile?> EnsureImageAsync(string src, CancellationToken ct)
        => EnsureMediaAsync(src, Models.Enums.MediaTypeEnum.PICTURE, ct);

    /// <summary>下载并物化 GIF。</summary>
    public Task<MediaLocalFile?> EnsureGifAsync(string src, CancellationToken ct)
        => EnsureMediaAsync(src, Models.Enums.MediaTypeEnum.GIF, ct);

    /// <summary>
    /// Checks, in this order: blank input gives null; an existing local path is materialized
    /// directly; a non-http(s) or unparsable source gives a warning and null; a cache hit is
    /// materialized; otherwise the download is started or joined.
    /// </summary>
    public async Task<MediaLocalFile?> EnsureMediaAsync(string src, Models.Enums.MediaTypeEnum mediaType, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(src))
            return null;

        var displayName = ExtractFileNameFromSrc(src);

        // 本地文件路径：直接物化
        if (File.Exists(src))
            return MaterializeLocalFile(src, mediaType, displayName);

        if (!Uri.TryCreate(src, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            lock (_inflight) Warnings.Add($"无法识别的媒体源: {src}");
            return null;
        }

        var cacheKey = BuildCacheKey(src);
        var ext = GuessExtension(src, mediaType);
        var cachePath = Path.Combine(_cacheDir, cacheKey + ext);
        // The media type is part of the key, so the same URL requested once as PICTURE and once as
        // GIF gets two separate in-flight tasks.
        var inflightKey = cacheKey + "|" + mediaType.ToString();

        if (File.Exists(cachePath))
            return MaterializeLocalFile(cachePath, mediaType, displayName);

        Task<MediaLocalFile?>? existing;
        Task<MediaLocalFile?> task = null!;
        lock (_inflight)
        {
            // Only the first caller for a key creates the task. Later callers get it back in
            // existing and await it without touching the counter or the dictionary.
            if (!_inflight.TryGetValue(inflightKey, out existing))
            {
                task = DownloadAndMaterializeAsync(src, cachePath, mediaType, displayName, ct);
                _inflight[inflightKey] = task;
            }
        }
        // A joiner receives the same result, or the same exception, as the caller that started the
        // task, including cancellation driven by that caller's token.
        if (existing is not null)
            return await existing.ConfigureAwait(false);

        try
        {
            var result = await task.ConfigureAwait(false);
            if (result is not null)
            {
                // Only the caller that started a successful download counts it, so joiners and
                // cache hits never raise DownloadedCount.
                lock (_inflight) DownloadedCount++;
            }
            return result;
        }
        finally
        {
            // The key is removed on success, failure or cancellation. A later call then either
            // finds the cache file or retries the download.
            lock (_inflight) _inflight.Remove(inflightKey);
        }
    }

    private async Task<MediaLocalFile?> DownloadAndMaterializeAsync(
        string url,
        string cachePath,
        Models.Enums.MediaTypeEnum mediaType,
        string displayName,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // The download goes to a .tmp sibling and is moved into place afterwards, so the cache
        // path only appears once the file is complete.
        var tmp = cachePath + ".tmp";
        try
        {
            await Font.SharedHttp.DownloadToFileAsync(_http, url, tmp, ct).ConfigureAwait(false);
            if (File.Exists(cachePath))
                File.Delete(cachePath);
            File.Move(tmp, cachePath);

            sw.Stop();
            long size = 0;
            // The size is read only for the log line, so a failure here leaves the size at 0
            // instead of failing the import.
            try { size = new FileInfo(cachePath).Length; } catch { }
            Brireria.Base.Log.NLogHelper.LogInfo(Base.Log.LogModuleType.GlobalVariable,
                $"Polotno 媒体下载成功 elapsedMs={sw.ElapsedMilliseconds} size={size} path={cachePath} url={url}");

            return MaterializeLocalFile(cachePath, mediaType, displayName);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            sw.Stop();
            TryDelete(tmp);
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            TryDelete(tmp);
            Brireria.Base.Log.NLogHelper.LogWarn(Base.Log.LogModuleType.GlobalVariable,
                $"Polotno 媒体下载失败 elapsedMs={sw.ElapsedMilliseconds} url={url}: {ex.Message}");
            lock (_inflight) Warnings.Add($"媒体下载失败: {url}");
            return null;
        }
    }

    /// <summary>
    /// Swallows delete errors so cleanup inside a catch block cannot replace the exception or
    /// result being handled.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// The media file is named by its MD5, so identical content from different sources ends up as
    /// one file and is copied only once. If the MD5 lookup returns null, a random GUID is used
    /// instead, and that file is not deduplicated. The extension comes from sourcePath; for
    /// downloads that is the cache name built by GuessExtension.
    /// </summary>
    private MediaLocalFile? MaterializeLocalFile(string sourcePath, Models.Enums.MediaTypeEnum mediaType, string displayName)
    {
        var md5 = Base.Utils.Helper.FileManager.GetMD5WithFilePath(sourcePath, true) ?? Guid.NewGuid().ToString("N");
        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(ext))
            ext = mediaType == Models.Enums.MediaTypeEnum.GIF ? ".gif" : ".png";
        var md5FileName = md5 + ext;
        var dst = Path.Combine(Config.CommonFolderHelper.MediaFolder, md5FileName);
        if (!File.Exists(dst))
            Base.Utils.Helper.FileManager.CopyFile(sourcePath, dst);

        // Downloaded sources normally keep the URL-derived name. This fallback only uses the
        // path's own file name when that name is blank.
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = Path.GetFileName(sourcePath);

        if (_registerToMediaLibrary)
        {
            Helper.ProgramMediaHelper.ImportMediumFileInfo(new Models.JsonModel.DesUnit
            {
                FileName = displayName,
                Url = dst,
                Md5 = md5,
                Type = mediaType.ToString(),
                Size = Base.Utils.Helper.FileManager.GetFileSizeByFilePath(dst),
            });
        }

        var thumbPath = EnsureMediaThumbnail(dst, md5);

        return new MediaLocalFile(
            AbsolutePath: dst,
            DataSourceFileName: md5FileName,
            Md5: md5,
            DisplayName: displayName,
            ThumbnailPath: thumbPath);
    }

    /// <summary>
    /// 调用 ImageHelper.GetThumbnail 生成缩略图，并以 md5.jpg 写入公共缩略图目录。
    /// 所有步骤均 try-catch 且带日志；失败时返回源文件路径，
    /// 不影响导入主流程。
    /// </summary>
    private static string EnsureMediaThumbnail(string mediaPath, string md5)
    {
        try
        {
            var generated = Base.Utils.Helper.ImageHelper.GetThumbnail(mediaPath, TimeSpan.Zero, 360, 360);

            var dest = Config.CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg");

            // A copy is made only when the generated thumbnail exists, is a different path from
            // dest, and dest is not already there. Overwrite is false, so an existing thumbnail is
            // kept.
            if (!string.IsNullOrWhiteSpace(generated)
                && !string.Equals(generated, dest, StringComparison.OrdinalIgnoreCase)
                && File.Exists(generated)
                && !File.Exists(dest))
            {
                File.Copy(generated, dest, overwrite: false);
            }

            if (File.Exists(dest)) return dest;
            if (!string.IsNullOrWhiteSpace(generated) && File.Exists(generated)) return generated;
            return File.Exists(mediaPath) ? mediaPath : string.Empty;
        }
        catch (Exception ex)
        {
            Brireria.Base.Log.NLogHelper.LogWarn(Base.Log.LogModuleType.GlobalVariable,
                $"Polotno 缩略图生成失败 path={mediaPath}: {ex.Message}");
            return File.Exists(mediaPath) ? mediaPath : string.Empty;
        }
    }

    private static string ExtractFileNameFromSrc(string src)
    {
        if (string.IsNullOrWhiteSpace(src)) return string.Empty;
        if (File.Exists(src)) return Path.GetFileName(src);
        if (Uri.TryCreate(src, UriKind.Absolute, out var u))
        {
            if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            {
                var localName = Path.GetFileName(u.LocalPath);
                if (!string.IsNullOrWhiteSpace(localName)) return localName;
            }
        }

        var raw = Path.GetFileName(src.Split('?', '#')[0]);
        return string.IsNullOrWhiteSpace(raw) ? "media" : raw;
    }

    private static string BuildCacheKey(string url)
    {
        var noQuery = url.Split(new[] { '?', '#' }, 2)[0];
        var last = Path.GetFileNameWithoutExtension(noQuery);
        if (!string.IsNullOrWhiteSpace(last) && last.Length >= 16)
            return last.ToLowerInvariant();
        return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant().Substring(0, 32);
    }

    private static string GuessExtension(string url, Models.Enums.MediaTypeEnum mediaType)
    {
        var noQuery = url.Split(new[] { '?', '#' }, 2)[0];
        var ext = Path.GetExtension(noQuery);
        if (!string.IsNullOrWhiteSpace(ext)) return ext.ToLowerInvariant();
        return mediaType == Models.Enums.MediaTypeEnum.GIF ? ".gif" : ".png";
    }
}
