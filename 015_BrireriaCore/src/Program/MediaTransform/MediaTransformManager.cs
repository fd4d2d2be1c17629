/*
 * Bakes rotate and flip edits of images, and rotations of GIFs, into output files named by a
 * content identity plus a transform state. The identity comes from parsing the current path. For a
 * plain source file, it is the source MD5 instead, and the original is first copied into the
 * identity slot, which is the untransformed state. Every bake reads that identity copy and applies
 * the whole target state, so repeated edits change the state rather than stacking re-encodes.
 * Outputs are written to a GUID-named sibling temp file and moved into place, and an existing
 * non-empty output is reused rather than rebaked. Most failures come back as a result with a short
 * reason string rather than an exception.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;

namespace Brireria.Core.Program.MediaTransform;

public static class MediaTransformManager
{
    /// <summary>
    /// Works out the next state from the current one and bakes it from the identity copy. Any
    /// exception, including cancellation, is logged and returned as "exception".
    /// </summary>
    public static async Task<MediaTransformResult> ApplyImageAsync(
        MediaTransformRequest request,
        CancellationToken ct = default)
    {
        try
        {
            string currentFilePath = request.CurrentFilePath;
            string ext = Path.GetExtension(currentFilePath);

            // A path that does not parse is treated as an original. An MD5 supplied on the request
            // is preferred; otherwise it is resolved with restoreDatabaseMd5 set to true.
            if (!ImageTransformStateHelper.TryParseFromPath(currentFilePath, out string identity, out ImageTransformState fromState))
            {
                string sourceMd5 = string.IsNullOrEmpty(request.SourceMediaMd5)
                    ? await MediaTransformSourceMd5Resolver
                        .ResolveAsync(currentFilePath, request.DataSource, restoreDatabaseMd5: true, ct)
                        .ConfigureAwait(false)
                    : request.SourceMediaMd5;
                // The MD5 becomes the identity, so all outputs of this source share one naming
                // key.
                identity = sourceMd5;

                if (string.IsNullOrEmpty(sourceMd5))
                {
                    return MediaTransformResult.Fail("sourceMd5Missing");
                }

                // The copy must exist before any bake, because bakes read only from the identity
                // slot and never from the current file.
                MediaTransformResult ensure = await EnsureSourceCopiedAsync(currentFilePath, sourceMd5, ext, ct)
                    .ConfigureAwait(false);
                if (!ensure.Success)
                {
                    return ensure;
                }

                // A plain source starts from no rotation and no flips.
                fromState = new ImageTransformState(0, false, false);
            }

            ImageTransformState next;
            switch (request.Op)
            {
                case MediaTransformOp.Rotate:
                    // Only the sign of DeltaAngle matters. For example, +90 and +270 both call
                    // ApplyRotateCw once. A null or zero delta falls to invalidOp.
                    if (request.DeltaAngle is > 0)
                    {
                        next = ImageTransformStateHelper.ApplyRotateCw(fromState);
                    }
                    else if (request.DeltaAngle is < 0)
                    {
                        next = ImageTransformStateHelper.ApplyRotateCcw(fromState);
                    }
                    else
                    {
                        NLogHelper.LogError($"[MediaTransform] invalid op={request.Op} delta={request.DeltaAngle}");
                        return MediaTransformResult.Fail("invalidOp");
                    }

                    break;
                case MediaTransformOp.FlipHorizontal:
                    next = ImageTransformStateHelper.ApplyFlipH(fromState);
                    break;
                case MediaTransformOp.FlipVertical:
                    next = ImageTransformStateHelper.ApplyFlipV(fromState);
                    break;
                default:
                    NLogHelper.LogError($"[MediaTransform] invalid op={request.Op} delta={request.DeltaAngle}");
                    return MediaTransformResult.Fail("invalidOp");
            }

            // The untransformed output path doubles as the identity copy.
            string identityPath = ImageTransformStateHelper.BuildRotateOutputPath(
                identity,
                new ImageTransformState(0, false, false),
                ext);

            // This check also runs when the state was parsed from the path. That catches an
            // identity copy that has since been removed, which would leave nothing to bake from.
            if (!IsReusableOutput(identityPath))
            {
                NLogHelper.LogError($"[MediaTransform] identityMissing md5={identity}");
                return MediaTransformResult.Fail("identityMissing");
            }

            string dest = ImageTransformStateHelper.BuildRotateOutputPath(identity, next, ext);
            // If a non-empty file already exists for the target state, it is returned without
            // baking.
            if (IsReusableOutput(dest))
            {
                return MediaTransformResult.Ok(dest);
            }

            // The full target state (angle and both flips) is applied to the identity copy in one
            // pass, not the delta to the current file.
            return await BakeViaTempAsync(
                    dest,
                    tempPath => ImageEditHelper.TransformAsync(
                        identityPath,
                        tempPath,
                        next.Angle,
                        next.FlipH,
                        next.FlipV,
                        ct),
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"[MediaTransform] manager fail op={request.Op}", ex);
            return MediaTransformResult.Fail("exception");
        }
    }

    public static async Task<MediaTransformResult> ApplyGifAsync(
        MediaTransformRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // Flips are rejected before any MD5 resolution or source copy takes place.
            if (request.Op is MediaTransformOp.FlipHorizontal or MediaTransformOp.FlipVertical)
            {
                NLogHelper.LogError($"[MediaTransform] gif reject flip op={request.Op}");
                return MediaTransformResult.Fail("gifNoFlip");
            }

            string currentFilePath = request.CurrentFilePath;
            string ext = Path.GetExtension(currentFilePath);

            if (!ImageTransformStateHelper.TryParseFromPath(currentFilePath, out string identity, out ImageTransformState fromState))
            {
                string sourceMd5 = string.IsNullOrEmpty(request.SourceMediaMd5)
                    ? await MediaTransformSourceMd5Resolver
                        .ResolveAsync(currentFilePath, request.DataSource, restoreDatabaseMd5: true, ct)
                        .ConfigureAwait(false)
                    : request.SourceMediaMd5;
                identity = sourceMd5;

                if (string.IsNullOrEmpty(sourceMd5))
                {
                    return MediaTransformResult.Fail("sourceMd5Missing");
                }

                MediaTransformResult ensure = await EnsureSourceCopiedAsync(currentFilePath, sourceMd5, ext, ct)
                    .ConfigureAwait(false);
                if (!ensure.Success)
                {
                    return ensure;
                }

                fromState = new ImageTransformState(0, false, false);
            }

            // This check runs after the source copy. A plain GIF sent with a null or zero delta
            // still gets its identity copy written before failing.
            if (request.Op != MediaTransformOp.Rotate ||
                request.DeltaAngle is not { } deltaAngle ||
                deltaAngle == 0)
            {
                NLogHelper.LogError($"[MediaTransform] gif invalid op={request.Op} delta={request.DeltaAngle}");
                return MediaTransformResult.Fail("invalidOp");
            }

            ImageTransformState next = deltaAngle > 0
                ? ImageTransformStateHelper.ApplyRotateCw(fromState)
                : ImageTransformStateHelper.ApplyRotateCcw(fromState);

            string identityPath = ImageTransformStateHelper.BuildRotateOutputPath(
                identity,
                new ImageTransformState(0, false, false),
                ext);

            if (!IsReusableOutput(identityPath))
            {
                NLogHelper.LogError($"[MediaTransform] gif identityMissing md5={identity}");
                return MediaTransformResult.Fail("identityMissing");
            }

            string dest = ImageTransformStateHelper.BuildRotateOutputPath(identity, next, ext);
            if (IsReusableOutput(dest))
            {
                // Same as Ok(dest): RotationAngle stays null.
                return MediaTransformResult.Ok(dest, null);
            }

            return await BakeViaTempAsync(
                    dest,
                    tempPath => GifEditHelper.RotateGifAsync(identityPath, tempPath, next.Angle, ct),
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"[MediaTransform] manager gif fail op={request.Op}", ex);
            return MediaTransformResult.Fail("exception");
        }
    }

    /// <summary>
    /// Copies the current file into the identity slot for sourceMd5. If a non-empty copy is already
    /// there, it returns Ok with that path straight away, so repeated calls do no extra work.
    /// </summary>
    internal static async Task<MediaTransformResult> EnsureSourceCopiedAsync(
        string currentFilePath,
        string sourceMd5,
        string ext,
        CancellationToken ct = default)
    {
        string sourceBackup = ImageTransformStateHelper.BuildRotateOutputPath(
            sourceMd5,
            new ImageTransformState(0, false, false),
            ext);

        if (IsReusableOutput(sourceBackup))
        {
            return MediaTransformResult.Ok(sourceBackup);
        }

        // The copy goes to a temp sibling first. Otherwise a half-written but non-empty file at
        // the backup path would pass IsReusableOutput and be reused.
        string temp = CreateTempSiblingPath(sourceBackup);
        try
        {
            string? dir = Path.GetDirectoryName(sourceBackup);
            Directory.CreateDirectory(dir!);

            // The copy runs on BackgroundTaskQueue at Normal priority. Cancellation is checked
            // once, before File.Copy starts.
            await BackgroundTaskQueue.Instance.RunAsync(it =>
            {
                it.ThrowIfCancellationRequested();
                File.Copy(currentFilePath, temp, overwrite: true);
                return true;
            }, TaskPriority.Normal, ct).ConfigureAwait(false);

            // Fails when the copy came out empty and no usable backup exists.
            if (!TryCommitTempToDest(temp, sourceBackup))
            {
                return MediaTransformResult.Fail("sourceCopyFailed");
            }

            return MediaTransformResult.Ok(sourceBackup);
        }
        catch (Exception ex)
        {
            // The temp file is removed so failed copies leave no stray GUID-named files.
            FileHelper.TryDeleteFile(temp);
            NLogHelper.LogError($"[MediaTransform] EnsureSourceCopied fail md5={sourceMd5}", ex);
            return MediaTransformResult.Fail("sourceCopyFailed");
        }
    }

    /// <summary>
    /// A file counts as usable only when it exists and has non-zero length, so a zero-length file
    /// is treated as missing. Any IO exception counts as not usable.
    /// </summary>
    internal static bool IsReusableOutput(string path)
    {
        try
        {
            return File.Exists(path) && new FileInfo(path).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a temp name in the destination's own directory. For example, "out/abc.jpg" becomes
    /// "out/abc.&lt;32 hex digits&gt;.jpg", since the N format drops hyphens. A path with no
    /// directory part lands under ".".
    /// </summary>
    internal static string CreateTempSiblingPath(string destPath)
    {
        string? dir = Path.GetDirectoryName(destPath);
        string baseName = Path.GetFileNameWithoutExtension(destPath);
        string extName = Path.GetExtension(destPath);
        string temp = $"{baseName}.{Guid.NewGuid():N}{extName}";
        return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, temp);
    }

    /// <summary>
    /// Reports whether dest ends up usable, not whether this call moved the file. An empty temp is
    /// discarded. A usable dest already in place wins over the temp, which is then deleted.
    /// </summary>
    internal static bool TryCommitTempToDest(string tempPath, string destPath)
    {
        try
        {
            if (!IsReusableOutput(tempPath))
            {
                FileHelper.TryDeleteFile(tempPath);
                return IsReusableOutput(destPath);
            }

            if (IsReusableOutput(destPath))
            {
                FileHelper.TryDeleteFile(tempPath);
                return true;
            }

            string? directory = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A zero-length dest is deleted first, because File.Move without overwrite throws when
            // the destination exists.
            if (File.Exists(destPath))
            {
                FileHelper.TryDeleteFile(destPath);
            }

            File.Move(tempPath, destPath);
            return IsReusableOutput(destPath);
        }
        catch
        {
            FileHelper.TryDeleteFile(tempPath);
            // After a failed move, success is still reported if a non-empty dest exists.
            return IsReusableOutput(destPath);
        }
    }

    /// <summary>
    /// The callback writes to the temp path. Unlike the other helpers, this one rethrows after
    /// deleting the temp, leaving logging and the "exception" result to the public callers' catch
    /// blocks.
    /// </summary>
    private static async Task<MediaTransformResult> BakeViaTempAsync(
        string dest,
        Func<string, Task> bakeToTemp,
        CancellationToken ct)
    {
        if (IsReusableOutput(dest))
        {
            return MediaTransformResult.Ok(dest);
        }

        string temp = CreateTempSiblingPath(dest);
        try
        {
            // Cancellation is checked before the directory is created or any bake work starts.
            ct.ThrowIfCancellationRequested();
            string? directory = Path.GetDirectoryName(dest);
            Directory.CreateDirectory(directory!);

            await bakeToTemp(temp).ConfigureAwait(false);

            // Fails with outputCommitFailed when the bake left an empty temp and no usable dest
            // exists.
            if (!TryCommitTempToDest(temp, dest))
            {
                return MediaTransformResult.Fail("outputCommitFailed");
            }

            return MediaTransformResult.Ok(dest);
        }
        catch
        {
            FileHelper.TryDeleteFile(temp);
            throw;
        }
    }

    /// <summary>
    /// 视频封面图：对已落盘的 sourceCoverPath 做图片旋转，输出到 outputPath。
    /// </summary>
    public static async Task<MediaTransformResult> RotateVideoThumbnailAsync(
        string sourceCoverPath,
        string outputPath,
        int angle,
        CancellationToken ct = default)
    {
        try
        {
            // A zero angle writes nothing and returns outputPath unchanged.
            if (angle == 0)
            {
                return MediaTransformResult.Ok(outputPath);
            }

            // A missing source is logged as a warning, not an error as on the image paths.
            if (string.IsNullOrEmpty(sourceCoverPath) || !File.Exists(sourceCoverPath))
            {
                NLogHelper.LogWarn($"[MediaTransform] video thumb sourceMissing path={sourceCoverPath}");
                return MediaTransformResult.Fail("sourceMissing");
            }

            string? outputDir = Path.GetDirectoryName(outputPath);
            Directory.CreateDirectory(outputDir!);

            // Writes straight to outputPath, with no temp file and no reuse check.
            await ImageEditHelper.RotateAsync(sourceCoverPath, outputPath, angle, ct).ConfigureAwait(false);

            return MediaTransformResult.Ok(outputPath);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the exception object.
            NLogHelper.LogWarn($"[MediaTransform] video thumb fail path={sourceCoverPath} {ex.Message}");
            return MediaTransformResult.Fail("exception");
        }
    }
}
