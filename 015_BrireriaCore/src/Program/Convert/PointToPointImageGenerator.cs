/*
 * Renders text content to image files by passing a batch of tasks to an external grabtext
 * executable through an injected capture service, then checking on disk which outputs appeared.
 * The executable writes paged output as `<stem>_NNN<ext>`, so the static path helpers map a
 * requested output path to page paths. ResolvePrimaryCachePath and HasGrabTextCache accept the
 * first page, or else the requested path itself, as the cached result. CaptureBatch builds one
 * request for all tasks, waits synchronously for the async capture, and retries once without fonts
 * when a run with fonts fails before any task is counted. It must run on a thread that has no
 * SynchronizationContext.
 */
using Nova.GrabText;
using Config;
using Brireria.Base.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.Program.Convert;

/// <summary>
/// 点对点通用文本图合成器：统一走 grabtext.exe。
/// </summary>
internal sealed class PointToPointImageGenerator
{
    /// <summary>
    /// Set once in the constructor and never null; every capture in CaptureBatch, including the
    /// font-less retry, goes through it.
    /// </summary>
    private readonly IGrabTextCaptureService _captureService;

    /// <summary>
    /// Matches a stem ending in an underscore and exactly three digits: "banner_007" gives stem
    /// "banner" and page "007", and "a_b_012" gives stem "a_b". The one-second timeout bounds each
    /// match.
    /// </summary>
    internal static readonly Regex GrabTextPagedNameRegex = new(
        @"^(?<stem>.+)_(?<page>\d{3})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Takes the service as a parameter so a caller can supply its own implementation; null throws
    /// ArgumentNullException.
    /// </summary>
    public PointToPointImageGenerator(IGrabTextCaptureService captureService)
    {
        _captureService = captureService ?? throw new ArgumentNullException(nameof(captureService));
    }

    /// <summary>
    /// Builds the generator on the concrete GrabTextCaptureService.
    /// </summary>
    public static PointToPointImageGenerator CreateDefault() => new(new GrabTextCaptureService());

    /// <summary>grabtext CLI 输出命名：第 1 页 <c>&lt;stem&gt;_001.png</c>。</summary>
    internal static string GetGrabTextFirstPagePath(string requestedOutputPath)
        => GetGrabTextPagePath(requestedOutputPath, 1);

    /// <summary>grabtext CLI 输出命名：第 N 页 <c>&lt;stem&gt;_NNN.png</c>。</summary>
    /// <param name="pageIndex1Based">从 1 开始。</param>
    internal static string GetGrabTextPagePath(string requestedOutputPath, int pageIndex1Based)
    {
        // GetDirectoryName returns null for a root path, which becomes empty here so Combine
        // yields a bare file name.
        var dir = Path.GetDirectoryName(requestedOutputPath) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(requestedOutputPath);
        var ext = Path.GetExtension(requestedOutputPath);
        // A path with no extension still gets the ".png" page suffix, so "C:\out\card" and
        // "C:\out\card.png" both give "C:\out\card_001.png" for page 1.
        if (string.IsNullOrEmpty(ext))
        {
            ext = ".png";
        }

        // D3 pads to at least three digits, so page 3 is "_003"; page 1000 becomes "_1000", which
        // GrabTextPagedNameRegex does not match.
        return Path.Combine(dir, $"{name}_{pageIndex1Based:D3}{ext}");
    }

    internal static bool HasGrabTextCache(string requestedOutputPath)
        => ResolvePrimaryCachePath(requestedOutputPath) != null;

    /// <summary>
    /// Prefers the paged first page and falls back to the exact requested path. Returns null when
    /// neither file exists: for "x\card.png" it checks "x\card_001.png" and then "x\card.png".
    /// </summary>
    internal static string? ResolvePrimaryCachePath(string requestedOutputPath)
    {
        var firstPage = GetGrabTextFirstPagePath(requestedOutputPath);
        if (File.Exists(firstPage))
        {
            return firstPage;
        }

        if (File.Exists(requestedOutputPath))
        {
            return requestedOutputPath;
        }

        return null;
    }

    /// <summary>
    /// Lists only top-level files and returns an empty list for a blank or missing directory. Files
    /// fall into three groups, and only the first non-empty group is returned: paged names, then
    /// purely numeric names, then everything else.
    /// </summary>
    internal static List<string> CollectCacheImagePaths(string cacheDir)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(cacheDir) || !Directory.Exists(cacheDir))
        {
            return paths;
        }

        var files = Directory.GetFiles(cacheDir);
        var pagedFiles = new List<(int Page, string Path)>();
        var numericFiles = new List<(int Page, string Path)>();
        var otherFiles = new List<string>();

        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var stem = Path.GetFileNameWithoutExtension(file);
            var ext = Path.GetExtension(file);
            // Any name containing "temp" in any case is dropped, which also drops names such as
            // "template.png".
            if (name.Contains("temp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only .png and .jpg pass; .jpeg and other image types are ignored.
            if (!ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var pagedMatch = GrabTextPagedNameRegex.Match(stem);
            // Three captured digits always parse, so a paged match always lands here. Files with
            // different stems are mixed and ordered by page number alone.
            if (pagedMatch.Success && int.TryParse(pagedMatch.Groups["page"].Value, out var pageIndex))
            {
                pagedFiles.Add((pageIndex, file));
                continue;
            }

            // Bare numeric stems sort by value, so "2.png" comes before "10.png", unlike a name
            // sort.
            if (int.TryParse(stem, out var pageIndex2))
            {
                numericFiles.Add((pageIndex2, file));
                continue;
            }

            otherFiles.Add(file);
        }

        if (pagedFiles.Count > 0)
        {
            // OrderBy is stable, so two files with the same page, such as "a_001.png" and
            // "b_001.jpg", keep their GetFiles order.
            return pagedFiles.OrderBy(p => p.Page).Select(p => p.Path).ToList();
        }

        if (numericFiles.Count > 0)
        {
            return numericFiles.OrderBy(p => p.Page).Select(p => p.Path).ToList();
        }

        // Fallback order is a case-insensitive ordinal sort on full paths.
        otherFiles.Sort(StringComparer.OrdinalIgnoreCase);
        return otherFiles;
    }

    /// <summary>
    /// Does not throw on capture failure. Callers learn the outcome per output path from the files
    /// on disk, for example through HasGrabTextCache.
    /// </summary>
    public void CaptureBatch(
        IReadOnlyList<(string mediaType, Guid uuid, string outputPath, string contentJson)> tasks,
        string deviceSn,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? fontFiles = null)
    {
        // A null or empty task list is logged and returns before cancellation or the thread check
        // is examined.
        if (tasks == null || tasks.Count == 0)
        {
            NLogHelper.LogInfo(LogModuleType.VPlayer, "[P2P-GrabText] CaptureBatch 跳过：任务列表为空 SN=" + deviceSn);
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // This check throws InvalidOperationException before any work, because the capture call
        // below blocks synchronously.
        EnsureNotCalledFromSynchronizationContext();

        var exePath = CommonFolderHelper.GetGrabTextExePath();
        // A local function, so the font-less retry rebuilds the same request with only the font
        // list changed. Parallel is min(4, count): 2 tasks give 2 and 10 give 4. The overall
        // timeout is max(60000, count × 15000): 3 tasks give 60000 ms and 10 give 150000 ms. Each
        // task's uuid string becomes its TaskId.
        GrabTextRequest BuildRequest(IReadOnlyList<string> fonts) => new()
        {
            ExePath = exePath,
            Parallel = Math.Min(4, tasks.Count),
            PerTaskTimeoutMs = 30000,
            OverallTimeoutMs = Math.Max(60000, tasks.Count * 15000),
            EnsureOutputDirectory = true,
            LogPath = CommonFolderHelper.GetLogFilesPath("", "grabText"),
            FontFiles = fonts,
            Tasks = tasks.Select(t => new GrabTextTask
            {
                TaskId = t.uuid.ToString(),
                ContentJson = t.contentJson,
                OutputPath = t.outputPath
            }).ToList()
        };

        // A missing executable is logged as a warning and the method returns without running
        // anything or raising an error.
        if (!File.Exists(exePath))
        {
            NLogHelper.LogWarn(
                LogModuleType.VPlayer,
                $"[P2P-GrabText] grabtext.exe 不存在 path={exePath} SN={deviceSn} count={tasks.Count}");
            return;
        }

        foreach (var t in tasks)
        {
            NLogHelper.LogInfo(
                LogModuleType.VPlayer,
                $"[P2P-GrabText] CaptureBatch 任务 mediaType={t.mediaType} Uuid={t.uuid} Output={t.outputPath} ContentJsonLen={t.contentJson?.Length ?? 0}");
        }

        // Blank, duplicate and missing font paths are removed before the request is built, so the
        // request lists only fonts that exist.
        var validFonts = FilterExistingFontFiles(fontFiles, deviceSn);
        var request = BuildRequest(validFonts);

        NLogHelper.LogInfo(
            LogModuleType.VPlayer,
            $"[P2P-GrabText] CaptureBatch start SN={deviceSn} taskCount={tasks.Count} Parallel={request.Parallel} " +
            $"PerTaskTimeoutMs={request.PerTaskTimeoutMs} OverallTimeoutMs={request.OverallTimeoutMs} Exe={exePath} " +
            $"FontFiles=[{string.Join(";", validFonts)}]");

        // Maps TaskId back to the requested path, case-insensitively. It sits outside the try, so
        // duplicate uuids make ToDictionary throw ArgumentException to the caller before any
        // capture runs.
        var requestedPathsByTaskId = tasks.ToDictionary(t => t.uuid.ToString(), t => t.outputPath, StringComparer.OrdinalIgnoreCase);
        try
        {
            // Blocking on a thread with a SynchronizationContext could deadlock if the capture's
            // continuations post back to that thread, which is why CaptureBatch rejects that case
            // up front.
            var result = _captureService.CaptureAsync(request, cancellationToken: cancellationToken).GetAwaiter().GetResult();
            NLogHelper.LogInfo(
                LogModuleType.VPlayer,
                $"[P2P-GrabText] CaptureBatch end SN={deviceSn} Status={result.Status} Succeeded={result.Succeeded} Failed={result.Failed} ExitCode={result.ExitCode} Error={result.ErrorMessage}");

            // Retries only when fonts were sent and the run failed without counting any task. The
            // retry result replaces the first one, and there is no second retry.
            if (validFonts.Count > 0 && IsFailedBeforeAnyCapture(result))
            {
                NLogHelper.LogWarn(
                    LogModuleType.VPlayer,
                    $"[P2P-GrabText] CaptureBatch 携带字体未出图，去掉 --font-file 重试 SN={deviceSn} FontCount={validFonts.Count}");
                result = _captureService.CaptureAsync(BuildRequest(Array.Empty<string>()), cancellationToken: cancellationToken).GetAwaiter().GetResult();
                NLogHelper.LogInfo(
                    LogModuleType.VPlayer,
                    $"[P2P-GrabText] CaptureBatch retry end SN={deviceSn} Status={result.Status} Succeeded={result.Succeeded} Failed={result.Failed} ExitCode={result.ExitCode} Error={result.ErrorMessage}");
            }

            // A task counts as successful only if the service reports success and
            // ResolvePrimaryCachePath finds a file. A reported success with no file on disk is
            // logged as a failure.
            foreach (var taskResult in result.Tasks)
            {
                if (!requestedPathsByTaskId.TryGetValue(taskResult.TaskId, out var requestedPath))
                {
                    NLogHelper.LogWarn(
                        LogModuleType.VPlayer,
                        "[P2P-GrabText] CaptureBatch 未找到请求路径 SN=" + deviceSn + " TaskId=" + taskResult.TaskId);
                    continue;
                }

                var cachePath = ResolvePrimaryCachePath(requestedPath);
                var fileExists = cachePath != null;
                long fileSize = 0;
                // The file size is read only for logging; a read error leaves it at 0.
                if (fileExists)
                {
                    try
                    {
                        fileSize = new FileInfo(cachePath!).Length;
                    }
                    catch
                    {
                        /* ignore */
                    }
                }

                if (taskResult.Success && fileExists)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.VPlayer,
                        $"[P2P-GrabText] CaptureBatch 任务成功 SN={deviceSn} TaskId={taskResult.TaskId} Primary={cachePath} FileSize={fileSize} RawOutputCount={taskResult.Outputs?.Count ?? 0}");
                }
                else
                {
                    NLogHelper.LogWarn(
                        LogModuleType.VPlayer,
                        $"[P2P-GrabText] CaptureBatch 任务失败 SN={deviceSn} TaskId={taskResult.TaskId} Success={taskResult.Success} FileExists={fileExists} Requested={requestedPath} Primary={cachePath} Error={taskResult.ErrorMessage}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogWarn(LogModuleType.VPlayer, "[P2P-GrabText] CaptureBatch 已取消 SN=" + deviceSn);
            // Cancellation is logged and rethrown, while every other exception below is logged and
            // swallowed.
            throw;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.VPlayer, "[P2P-GrabText] CaptureBatch 异常 SN=" + deviceSn, ex);
        }
    }

    /// <summary>
    /// Keeps the input order and drops blank entries and case-insensitive duplicates before
    /// checking existence. For ["a.ttf", "A.TTF", "", "gone.ttf"] with only a.ttf present, the
    /// result is ["a.ttf"], and one warning is logged for gone.ttf.
    /// </summary>
    internal static List<string> FilterExistingFontFiles(IReadOnlyCollection<string>? fontFiles, string deviceSn)
    {
        var result = new List<string>();
        if (fontFiles == null || fontFiles.Count == 0)
        {
            return result;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in fontFiles)
        {
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(path))
            {
                continue;
            }

            if (!File.Exists(path))
            {
                NLogHelper.LogWarn(
                    LogModuleType.VPlayer,
                    "[P2P-GrabText] 字体文件不存在，跳过注册 SN=" + deviceSn + " Font=" + path);
                continue;
            }

            result.Add(path);
        }

        return result;
    }

    /// <summary>
    /// True only for StartupFailed or Failed with both counts at zero. A Failed run with Failed=2
    /// returns false, so CaptureBatch does not retry it.
    /// </summary>
    internal static bool IsFailedBeforeAnyCapture(GrabTextResult result)
        => result.Status is GrabTextRunStatus.StartupFailed or GrabTextRunStatus.Failed
           && result.Succeeded == 0
           && result.Failed == 0;

    private static void EnsureNotCalledFromSynchronizationContext()
    {
        if (SynchronizationContext.Current != null)
        {
            throw new InvalidOperationException(
                "PointToPointImageGenerator.CaptureBatch must not run on a thread with SynchronizationContext " +
                "(e.g. WPF UI thread). Invoke PointToPointConverter from the publish worker thread only.");
        }
    }
}
