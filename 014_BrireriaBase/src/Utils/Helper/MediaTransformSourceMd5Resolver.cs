/*
 * Finds the MD5 of the original media file behind a path, reading it from file names before
 * hashing any file. TryResolveWithoutHashing tries, in order, the three-part rotate name of
 * currentFilePath, then dataSource, then currentFilePath again with the older two-part and
 * bare-MD5 name forms. Resolve and ResolveAsync return that result when found. Otherwise they hash
 * currentFilePath through FileManager if the file exists, and the async form runs the hash on the
 * background task queue.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Threading;

namespace Brireria.Base.Utils.Helper
{
    public static class MediaTransformSourceMd5Resolver
    {
        public static string? TryResolveWithoutHashing(string? currentFilePath, string? dataSource = null)
        {
            // 1) 历史命名：从当前生成文件名中直接解析（新旧格式内容一致）
            if (!string.IsNullOrEmpty(currentFilePath)
                && ImageTransformStateHelper.TryParseFromPath(currentFilePath, out var existingMd5, out _))
            {
                return existingMd5;
            }

            // 2) dataSource 兜底（可能是 MD5 缓存 key / 旧段文件名 / 真实原图路径）
            if (TryExtractFromName(dataSource, out var byDataSource))
            {
                return byDataSource;
            }

            // 3) currentFilePath 兜底（例如真实原图路径）
            if (TryExtractFromName(currentFilePath, out var byCurrentPath))
            {
                return byCurrentPath;
            }

            // Null means no name matched; only Resolve and ResolveAsync go on to hash the file.
            return null;
        }

        public static string? Resolve(string? currentFilePath, string? dataSource = null, bool useCache = true)
        {
            var fastPath = TryResolveWithoutHashing(currentFilePath, dataSource);
            if (!string.IsNullOrEmpty(fastPath))
            {
                return fastPath;
            }

            // A missing or nonexistent file yields null rather than an exception, so callers must
            // handle an unresolved MD5.
            if (string.IsNullOrEmpty(currentFilePath) || !File.Exists(currentFilePath))
            {
                return null;
            }

            // 4) 兜底：真实原图算 MD5
            return FileManager.GetMD5WithFilePath(currentFilePath, useCache);
        }

        /// <summary>
        /// 同下：restoreDatabaseMd5 即 useCache（取库中记下的 MD5）
        /// </summary>
        public static Task<string?> ResolveAsync(
            string? currentFilePath,
            string? dataSource,
            bool? restoreDatabaseMd5,
            CancellationToken cancellationToken)
        {
            // A null flag counts as true, so only an explicit false turns off the cached MD5
            // lookup.
            return ResolveAsync(currentFilePath, dataSource, restoreDatabaseMd5 != false, cancellationToken);
        }

        public static async Task<string?> ResolveAsync(
            string? currentFilePath,
            string? dataSource = null,
            bool useCache = true,
            CancellationToken cancellationToken = default)
        {
            var fastPath = TryResolveWithoutHashing(currentFilePath, dataSource);
            if (!string.IsNullOrEmpty(fastPath))
            {
                return fastPath;
            }

            if (string.IsNullOrEmpty(currentFilePath) || !File.Exists(currentFilePath))
            {
                return null;
            }

            // Hashing runs on the shared background queue at normal priority and can be cancelled
            // through the token. The name-based fast path above never touches the queue.
            return await BackgroundTaskQueue.Instance.RunAsync(
                _ => FileManager.GetMD5WithFilePath(currentFilePath, useCache),
                TaskPriority.Normal,
                cancellationToken).ConfigureAwait(false);
        }

        private static bool TryExtractFromName(string? pathOrFileName, out string md5)
        {
            md5 = string.Empty;
            if (string.IsNullOrEmpty(pathOrFileName))
            {
                return false;
            }

            // 先委托契约解析（覆盖 N/H/V/HV 任意镜像 + angle 非 0 的双下划线路径）
            // path 场景（含目录）：要求"角度=离散步进 && 镜像∈N/H/V/HV"，避免误吞旧段 MD5
            if (ImageTransformStateHelper.TryParseFromPath(pathOrFileName, out md5, out _))
            {
                return true;
            }

            // 非路径纯文件名场景：兼容旧段命名 <md5>_<angle> 与纯 MD5
            var name = Path.GetFileNameWithoutExtension(pathOrFileName);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Legacy names need exactly two parts, a step angle and a 32-character hex prefix. So
            // <md5>_90 is accepted, while a name with a non-hex prefix or an angle such as 45
            // falls through to the bare-MD5 check.
            var parts = name.Split('_');
            if (parts.Length == 2
                && int.TryParse(parts[1], out var index)
                && ImageTransformStateHelper.IsValidStepAngle(index)
                && LooksLikeContentMd5(parts[0]))
            {
                md5 = parts[0];
                return true;
            }

            if (LooksLikeContentMd5(name))
            {
                md5 = name;
                return true;
            }

            return false;
        }

        private static bool LooksLikeContentMd5(string value)
        {
            // Accepts exactly 32 characters of 0-9, a-f or A-F, so mixed case passes.
            if (value.Length != 32)
            {
                return false;
            }

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                var isHex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
