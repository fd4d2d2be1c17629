/*
 * Downloads a template's Polotno JSON to a local file named from its URL, or reuses a non-empty
 * copy already there. A download first lands in a sibling .tmp file. That file is renamed onto the
 * target only when it is non-empty, so a partial download is not left at the target path. Errors
 * come back as a code in the result tuple, and cancellation is rethrown after the .tmp file is
 * removed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.PolotnoImport.Font;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// 下载模版 Polotno JSON；本地已存在且非空则复用。
    /// </summary>
    internal static class TemplateJsonDownloader
    {
        /// <summary>
        /// Returns (true, path, null) on success, or (false, null, code) where code is empty_url,
        /// download_empty or download_failed. Progress reports 20 on a cache hit, or 10 before
        /// downloading and 25 after the move.
        /// </summary>
        public static async Task<(bool Success, string LocalPath, string ErrorCode)> DownloadOrReuseAsync(
            string fileUrl,
            IProgress<TemplateApplyProgress>? progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(fileUrl))
            {
                return (false, null, "empty_url");
            }

            string targetPath = ResolveLocalPath(fileUrl);
            if (File.Exists(targetPath))
            {
                var info = new FileInfo(targetPath);
                if (info.Length > 0)
                {
                    NLogHelper.LogInfo(
                        LogModuleType.App,
                        $"模版 JSON 命中缓存 path={targetPath}");
                    progress?.Report(new TemplateApplyProgress(20, string.Empty));
                    return (true, targetPath, null);
                }

                // A zero-length file at the target counts as a miss and is removed, so the
                // download below can replace it.
                TryDelete(targetPath);
            }

            progress?.Report(new TemplateApplyProgress(10, string.Empty));

            string tmpPath = targetPath + ".tmp";
            TryDelete(tmpPath);
            try
            {
                NLogHelper.LogInfo(LogModuleType.App, $"模版 JSON 开始下载 url={fileUrl} path={targetPath}");
                await SharedHttp.DownloadToFileAsync(SharedHttp.Client, fileUrl, tmpPath, cancellationToken)
                    .ConfigureAwait(false);

                var finfo = new FileInfo(tmpPath);
                if (!finfo.Exists || finfo.Length <= 0)
                {
                    TryDelete(tmpPath);
                    return (false, null, "download_empty");
                }

                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                File.Move(tmpPath, targetPath);
                progress?.Report(new TemplateApplyProgress(25, string.Empty));
                NLogHelper.LogInfo(
                    LogModuleType.App,
                    $"模版 JSON 下载成功 path={targetPath} size={finfo.Length}");
                return (true, targetPath, null);
            }
            catch (OperationCanceledException)
            {
                TryDelete(tmpPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDelete(tmpPath);
                NLogHelper.LogWarn(LogModuleType.App, $"模版 JSON 下载失败: {ex.Message}");
                return (false, null, "download_failed");
            }
        }

        public static string ResolveLocalPath(string fileUrl)
        {
            // The name is GetMD5WithString of the trimmed URL plus the guessed extension, so the
            // cache check finds a file saved by an earlier call for the same URL.
            var name = FileManager.GetMD5WithString(fileUrl.Trim());
            var ext = GuessExtension(fileUrl);
            return CommonFolderHelper.GetTemplateAiPath(name + ext, "json");
        }

        private static string GuessExtension(string url)
        {
            string path = Uri.TryCreate(url, UriKind.Absolute, out var u)
                ? u.AbsolutePath
                : url.Split(new[] { '?', '#' })[0];
            var ext = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(ext) || ext.Contains('/'))
            {
                return ".json";
            }

            return ext.ToLowerInvariant();
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
