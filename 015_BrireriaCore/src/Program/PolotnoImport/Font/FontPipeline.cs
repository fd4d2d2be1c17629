/*
 * Maps the font family names a design JSON uses to fonts the desktop can render, and ResolveFamily
 * then answers lookups from that map. EnsureFontsAsync must run first. For each distinct name it
 * tries a font CustomFontManager can already find, then the URL declared in the store's font list,
 * which it downloads into a disk cache and registers. If neither works it maps the name to the
 * default font and adds a warning. The name map, pending downloads, counters and Warnings are
 * instance state that builds up across calls.
 */
using System.Net.Http;
using Brireria.Base.Log;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.PolotnoImport.Model;

namespace Brireria.Core.Program.PolotnoImport.Font;

/// <summary>
/// Polotno 字体管线：复用 <see cref="CustomFontManager"/>（本地扫描/索引/缓存/注册）。
/// 同一 JSON 导入批次中的重复 URL 只下载一次（按 URL 缓存键 inflight 去重）。
/// </summary>
public sealed class FontPipeline
{
    private readonly HttpClient _http;
    private readonly string _cacheDir;

    /// <summary>
    /// Pending downloads keyed by cache key, so a second request for the same file awaits the first
    /// download instead of starting another.
    /// </summary>
    private readonly Dictionary<string, Task<string>> _inflight =
        new(StringComparer.OrdinalIgnoreCase);

    // jsonFontFamily → 实际应用字体名（复用扫描缓存 / 已注册字体名 / 去重远程下载）。
    private readonly Dictionary<string, string> _jsonNameToActual =
        new(StringComparer.OrdinalIgnoreCase);

    // 实际应用字体名 → 物理文件路径。
    private readonly Dictionary<string, string> _actualToPath =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Messages added whenever a font falls back to the default or is kept under its JSON name
    /// without a desktop preview.
    /// </summary>
    public List<string> Warnings { get; } = [];

    public int DownloadedCount { get; private set; }
    /// <summary>
    /// Counts both names CustomFontManager already finds and remote fonts already present in the
    /// disk cache.
    /// </summary>
    public int CacheHitCount { get; private set; }

    /// <summary>
    /// jsonFontFamily → 实际应用字体名（Polotno 名 / 扫描匹配名 / 远程注册名）。
    /// </summary>
    public IReadOnlyDictionary<string, string> NameMap => _jsonNameToActual;

    /// <summary>
    /// A null or blank cacheDirectory selects a fixed folder under the local application-data
    /// directory, and a null httpClient selects SharedHttp.Client. The directory is created up
    /// front so later temporary-file writes have a folder to land in.
    /// </summary>
    public FontPipeline(string? cacheDirectory = null, HttpClient? httpClient = null)
    {
        _cacheDir = string.IsNullOrWhiteSpace(cacheDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalleDex",
                "ImportFontCache")
            : cacheDirectory;
        Directory.CreateDirectory(_cacheDir);
        _http = httpClient ?? SharedHttp.Client;
    }

    /// <summary>批量字体准备。</summary>
    public async Task EnsureFontsAsync(
        PolotnoStoreDto store,
        IEnumerable<string> usedJsonFontNames,
        CancellationToken ct)
    {
        // Blank families are dropped, and families differing only in case collapse into one key
        // whose URL comes from the first entry. For example, "Roboto" followed by "roboto" yields
        // one key with the first entry's URL. That URL may still be blank, which is checked below.
        var fontUrlByName = store.Fonts
            .Where(f => !string.IsNullOrWhiteSpace(f.FontFamily))
            .GroupBy(f => f.FontFamily!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Url, StringComparer.OrdinalIgnoreCase);

        foreach (var jsonName in usedJsonFontNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(jsonName))
                continue;

            // A font that is already known is never downloaded, and the matched name, which may
            // differ from the JSON name, becomes the mapping target.
            if (CustomFontManager.Instance.TryFindFontByName(jsonName, out var matchedName, out var filePath))
            {
                _jsonNameToActual[jsonName] = matchedName;
                if (!string.IsNullOrEmpty(filePath))
                {
                    _actualToPath[matchedName] = filePath;
                }
                CacheHitCount++;
                continue;
            }

            if (!fontUrlByName.TryGetValue(jsonName, out var fontUrl) || string.IsNullOrWhiteSpace(fontUrl))
            {
                Warnings.Add($"字体未声明 url，降级默认字体: {jsonName}");
                MapFallback(jsonName);
                continue;
            }

            // A failed download or registration, including SharedHttp's idle TimeoutException, is
            // logged and degraded to the default font so the remaining names still load. Any
            // cancellation not requested through ct is handled the same way; only ct's own
            // cancellation propagates.
            try
            {
                var resolvedName = await ResolveRemoteFontAsync(jsonName, fontUrl, ct).ConfigureAwait(false);
                // Every successful return is non-blank: either the registered family name or the
                // JSON name, which was checked non-blank above.
                _jsonNameToActual[jsonName] = resolvedName!;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(
                    LogModuleType.ProgramHelper,
                    $"Polotno 字体下载/注册失败 jsonName={jsonName} url={fontUrl} " +
                    $"ex={ex.GetType().Name}: {ex.Message}，降级默认字体继续");
                Warnings.Add($"字体加载失败，降级默认: {jsonName}");
                MapFallback(jsonName);
            }
        }
    }

    /// <summary>解析模板中的字体族名 → 实际应用名（未加载则降级默认）。</summary>
    public string ResolveFamily(string? jsonFontFamily)
    {
        // Names that EnsureFontsAsync never mapped resolve to the default, so calling this first
        // yields the default for every family.
        if (string.IsNullOrWhiteSpace(jsonFontFamily))
            return CustomFontManager.DefaultFontName;
        return _jsonNameToActual.TryGetValue(jsonFontFamily, out var actual)
            ? actual
            : CustomFontManager.DefaultFontName;
    }

    private void MapFallback(string jsonName)
    {
        _jsonNameToActual[jsonName] = CustomFontManager.DefaultFontName;
    }

    /// <summary>
    /// Tries three sources in order: an existing cache file, a download already pending for the
    /// same key, then a new download. Each path ends in RegisterFontFile.
    /// </summary>
    private async Task<string?> ResolveRemoteFontAsync(string jsonName, string url, CancellationToken ct)
    {
        var cacheKey = ExtractCacheKey(url);
        var ext = GuessExtension(url);
        // Example: a URL ending in "fonts/0123456789ABCDEF.woff?v=2" gives key "0123456789abcdef"
        // and, because .woff isn't accepted, the path "0123456789abcdef.ttf".
        var cachePath = Path.Combine(_cacheDir, $"{cacheKey}{ext}");

        // A file at cachePath counts as complete because downloads reach it only by moving a
        // finished temporary file.
        if (File.Exists(cachePath))
        {
            CacheHitCount++;
            NLogHelper.LogInfo(
                LogModuleType.ProgramHelper,
                $"Polotno 字体命中缓存 jsonName={jsonName} path={cachePath} url={url}");
            return RegisterFontFile(jsonName, cachePath);
        }

        if (_inflight.TryGetValue(cacheKey, out var inflightTask))
        {
            var sharedPath = await inflightTask.ConfigureAwait(false);
            return RegisterFontFile(jsonName, sharedPath);
        }

        NLogHelper.LogInfo(
            LogModuleType.ProgramHelper,
            $"Polotno 字体开始下载 jsonName={jsonName} url={url} path={cachePath}");

        var task = DownloadToCacheAsync(url, cachePath, ct);
        // The task is stored before it is awaited so a concurrent request can share it. The
        // finally removes it even on failure, letting a later request retry.
        _inflight[cacheKey] = task;
        try
        {
            var localPath = await task.ConfigureAwait(false);
            DownloadedCount++;
            long size = 0;
            try { size = new FileInfo(localPath).Length; } catch { /* ignore */ }
            NLogHelper.LogInfo(
                LogModuleType.ProgramHelper,
                $"Polotno 字体下载成功 jsonName={jsonName} size={size} path={localPath}");
            return RegisterFontFile(jsonName, localPath);
        }
        finally
        {
            _inflight.Remove(cacheKey);
        }
    }

    private async Task<string> DownloadToCacheAsync(string url, string cachePath, CancellationToken ct)
    {
        // Downloading into a .tmp sibling keeps a partial file off cachePath, where the existence
        // check would accept it as cached. On failure the temporary file is deleted and the
        // exception rethrown.
        var tmpPath = cachePath + ".tmp";
        try
        {
            await SharedHttp.DownloadToFileAsync(_http, url, tmpPath, ct).ConfigureAwait(false);
            if (File.Exists(cachePath))
                File.Delete(cachePath);
            File.Move(tmpPath, cachePath);
            return cachePath;
        }
        catch
        {
            TryDelete(tmpPath);
            throw;
        }
    }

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
    /// Returns the name to map to: the family name RegisterLocalFontFile reports, else the JSON
    /// name if WpfFontFamilyLoader accepts the file, else the JSON name added via AddFont with a
    /// no-preview warning.
    /// </summary>
    private string? RegisterFontFile(string jsonName, string path)
    {
        // 优先 GDI 实际族名。
        var actual = CustomFontManager.Instance.RegisterLocalFontFile(path, true);
        if (!string.IsNullOrWhiteSpace(actual))
        {
            _actualToPath[actual] = path;
            NLogHelper.LogInfo(
                LogModuleType.ProgramHelper,
                $"Polotno 字体已注册 json={jsonName} actual={actual} path={path}");
            return actual;
        }

        // GDI 无法解析时改用文件内 WPF 族名预览。
        if (WpfFontFamilyLoader.CanUseFile(path, jsonName))
        {
            CustomFontManager.Instance.RegisterNamedFont(jsonName, path, true);
            _actualToPath[jsonName] = path;
            NLogHelper.LogInfo(
                LogModuleType.ProgramHelper,
                $"Polotno 字体 GDI 无法解析，改用文件内 WPF 族名预览 json={jsonName} path={path}");
            return jsonName;
        }

        long fileSize = 0;
        try { fileSize = new FileInfo(path).Length; } catch { /* ignore */ }
        CustomFontManager.Instance.AddFont(jsonName, path);
        _actualToPath[jsonName] = path;
        NLogHelper.LogWarn(
            LogModuleType.ProgramHelper,
            $"Polotno 字体桌面不可预览（GDI Families 空），保留原名供下发 " +
            $"jsonName={jsonName} path={path} size={fileSize}");
        Warnings.Add($"字体桌面不可预览，保留原名下发: {jsonName}");
        return jsonName;
    }

    /// <summary>
    /// URL 末段为 16 位以上 hex 时视为字体哈希直接作缓存键；否则对完整 URL 做 SHA256 截 32 位。
    /// </summary>
    private static string ExtractCacheKey(string url)
    {
        var last = Path.GetFileNameWithoutExtension(url.Split('?', '#')[0]);
        if (!string.IsNullOrWhiteSpace(last) && System.Text.RegularExpressions.Regex.IsMatch(
                last,
                @"^[a-fA-F0-9]{16,}$",
                System.Text.RegularExpressions.RegexOptions.None,
                TimeSpan.FromSeconds(1)))
            return last.ToLowerInvariant();
        return CreateUrlHash(url);
    }

    private static string CreateUrlHash(string url)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(url);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // SHA-256 yields 32 bytes, that is 64 hex characters, and the first 32 lowercase
        // characters form the key.
        return System.Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }

    private static string GuessExtension(string url)
    {
        // Only .otf, .ttf and .ttc are kept, lowercased so ".OTF" becomes ".otf". Any other or
        // missing extension is saved as ".ttf".
        var ext = Path.GetExtension(url.Split('?', '#')[0]);
        if (string.Equals(ext, ".otf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".ttf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".ttc", StringComparison.OrdinalIgnoreCase))
            return ext.ToLowerInvariant();
        return ".ttf";
    }
}
