/*
 * Business-layer entry point for rotating or flipping media. It checks inputs, fills in the source
 * media MD5 when the caller has none, and forwards the work to MediaTransformManager. Any
 * exception becomes a failed MediaTransformResult with the reason "exception". For video, it first
 * picks a cover image, preferring the thumbnail named after the source MD5. It then writes a
 * rotated copy into a per-MD5 rotate cache and returns whichever path exists for display.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.MediaTransform;

namespace BLL.Program
{
    /// <summary>媒体原图变换业务入口（页面仅调 BLL，不直接实现算法）。</summary>
    public class MediaTransformService : NormalSingleton<MediaTransformService>
    {
        /// <summary>
        /// Every MD5 lookup in this class goes through this method, and pages can also call it
        /// directly.
        /// </summary>
        public Task<string> ResolveSourceMd5Async(string currentFilePath, string dataSource = null, CancellationToken ct = default(CancellationToken))
        {
            return MediaTransformSourceMd5Resolver.ResolveAsync(currentFilePath, dataSource, true, ct);
        }

        public async Task<MediaTransformResult> ApplyImageAsync(MediaTransformRequest request, CancellationToken ct = default(CancellationToken))
        {
            // A null, empty or nonexistent current file fails with "sourceMissing" before any MD5
            // lookup or transform is attempted.
            if (string.IsNullOrEmpty(request.CurrentFilePath) || !File.Exists(request.CurrentFilePath))
            {
                NLogHelper.LogError("[MediaTransform] bll sourceMissing path=" + request.CurrentFilePath);
                return MediaTransformResult.Fail("sourceMissing");
            }

            try
            {
                // An MD5 already on the request is kept, otherwise it is resolved here. A
                // cancellation that throws is also caught below and reported as "exception", not
                // as a separate reason.
                request = await WithResolvedSourceMd5Async(request, ct).ConfigureAwait(false);
                return await MediaTransformManager.ApplyImageAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[MediaTransform] bll fail op={request.Op}", ex);
                return MediaTransformResult.Fail("exception");
            }
        }

        public async Task<MediaTransformResult> ApplyGifAsync(MediaTransformRequest request, CancellationToken ct = default(CancellationToken))
        {
            // Same guard and flow as ApplyImageAsync; only the log tags and the manager method
            // differ.
            if (string.IsNullOrEmpty(request.CurrentFilePath) || !File.Exists(request.CurrentFilePath))
            {
                NLogHelper.LogError("[MediaTransform] bll gif sourceMissing path=" + request.CurrentFilePath);
                return MediaTransformResult.Fail("sourceMissing");
            }

            try
            {
                request = await WithResolvedSourceMd5Async(request, ct).ConfigureAwait(false);
                return await MediaTransformManager.ApplyGifAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[MediaTransform] bll gif fail op={request.Op}", ex);
                return MediaTransformResult.Fail("exception");
            }
        }

        /// <summary>视频缩略图右旋（进入 Working：生成旋转缓存封面，返回可显示路径）。</summary>
        public async Task<MediaTransformResult> RotateVideoPreviewAsync(
            string originalSource,
            string dataSource,
            string showPic,
            int rotationAngle,
            int deltaAngle,
            CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // The new angle is the current one plus the step, normalised by
                // RotationAngleHelper before it is compared with 0 and returned.
                var nextAngle = RotationAngleHelper.Normalize(rotationAngle + deltaAngle);
                var cover = await ResolveOriginalVideoCoverAsync(originalSource, dataSource, showPic, ct).ConfigureAwait(false);

                string display;
                // At angle 0 the unrotated cover is shown as is, so no rotated file is generated.
                if (nextAngle == 0)
                {
                    display = cover;
                }
                else
                {
                    display = await ResolveVideoRotateDisplayPathAsync(originalSource, dataSource, cover, nextAngle, ct).ConfigureAwait(false);
                }

                // A null display path comes back as an empty string together with the new angle,
                // so the caller still gets the angle when no image was found.
                return MediaTransformResult.Ok(display ?? string.Empty, nextAngle);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("[MediaTransform] bll video preview rotate fail", ex);
                return MediaTransformResult.Fail("exception");
            }
        }

        /// <summary>从原视频封面 MD5.jpg 生成右旋预览（不依赖旧 R 封面链）。</summary>
        public async Task<MediaTransformResult> RotateVideoThumbnailAsync(
            string sourceCoverPath,
            string outputPath,
            int angle,
            CancellationToken ct = default(CancellationToken))
        {
            // Only an empty path is rejected here; whether the file exists is left to
            // MediaTransformManager.
            if (string.IsNullOrEmpty(sourceCoverPath))
            {
                NLogHelper.LogError("[MediaTransform] bll video thumb sourceMissing path=" + sourceCoverPath);
                return MediaTransformResult.Fail("sourceMissing");
            }

            try
            {
                return await MediaTransformManager.RotateVideoThumbnailAsync(sourceCoverPath, outputPath, angle, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("[MediaTransform] bll video thumb fail", ex);
                return MediaTransformResult.Fail("exception");
            }
        }

        private async Task<MediaTransformRequest> WithResolvedSourceMd5Async(MediaTransformRequest request, CancellationToken ct)
        {
            // A request that already carries an MD5 is returned unchanged. Otherwise a new request
            // is built with the listed properties copied and the resolved MD5 set, and the
            // caller's object is not modified.
            if (!string.IsNullOrEmpty(request.SourceMediaMd5))
            {
                return request;
            }

            var md5 = await ResolveSourceMd5Async(request.CurrentFilePath, request.DataSource, ct).ConfigureAwait(false);
            return new MediaTransformRequest
            {
                WidgetUuid = request.WidgetUuid,
                CurrentFilePath = request.CurrentFilePath,
                DataSource = request.DataSource,
                SourceMediaMd5 = md5,
                SourceOriginalPath = request.SourceOriginalPath,
                Op = request.Op,
                DeltaAngle = request.DeltaAngle,
                FlipHorizontal = request.FlipHorizontal
            };
        }

        private async Task<string> ResolveOriginalVideoCoverAsync(
            string originalSource,
            string dataSource,
            string showPic,
            CancellationToken ct)
        {
            var md5 = await ResolveSourceMd5Async(originalSource, dataSource, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(md5))
            {
                // First choice for the unrotated base is "<md5>.jpg" in the media thumbnails
                // folder, used only if that file exists.
                var thumbPath = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg", "");
                if (File.Exists(thumbPath))
                {
                    return thumbPath;
                }
            }

            // Next comes the page's current picture, but only if it exists and is not itself a
            // file in the video rotate cache, so a rotated image is not used as the base.
            if (!string.IsNullOrEmpty(showPic) && File.Exists(showPic) && !CommonFolderHelper.IsUnderVideoRotateCache(showPic))
            {
                return showPic;
            }

            // As a last resort showPic is returned without any check, even if missing or inside
            // the rotate cache; null becomes an empty string.
            return showPic ?? string.Empty;
        }

        private async Task<string> ResolveVideoRotateDisplayPathAsync(
            string originalSource,
            string dataSource,
            string cover,
            int nextAngle,
            CancellationToken ct)
        {
            var md5 = await ResolveSourceMd5Async(originalSource, dataSource, ct).ConfigureAwait(false);
            // Without an MD5 there is no cache file name, so the unrotated cover is shown instead.
            if (string.IsNullOrEmpty(md5))
            {
                NLogHelper.LogWarn("[MediaTransform] video thumb skip noMd5");
                return cover;
            }

            // The name combines the MD5 and the target angle, so each angle of one video gets its
            // own cached file.
            var rotatedName = ImageTransformStateHelper.BuildVideoRotateFileName(md5, nextAngle, ".jpg");
            var thumbPath = CommonFolderHelper.GetVideoRotateThumbPath(md5, rotatedName);
            if (string.IsNullOrEmpty(thumbPath))
            {
                NLogHelper.LogWarn("[MediaTransform] video thumb skip emptyPath");
                return cover;
            }

            // The rotation runs on every call, even when the file already exists. Its result is
            // not read; whether the file exists afterwards decides between the rotated path and
            // the cover.
            await RotateVideoThumbnailAsync(cover, thumbPath, nextAngle, ct).ConfigureAwait(false);
            return File.Exists(thumbPath) ? thumbPath : cover;
        }
    }
}
