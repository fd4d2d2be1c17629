/*
 * Keeps the on-disk tree for AI beautify output under one root: shared fonts, images and
 * pageImages folders, plus one folder per playlist and page with a sibling ".tmp" folder. Every
 * path is rebuilt from _root on each call, so the store holds no other state. A page is produced
 * in three steps. PrepareTempPageDir empties the temp folder, the caller fills it, and
 * CommitTempPageDir swaps it into the page folder through a ".bak" copy while keeping any
 * result.json, which WriteResultJson writes straight into the page folder. Original page PNGs are
 * stored once per content MD5, reused on repeat writes, and deleted only when the caller passes a
 * remaining row count of zero or less.
 */
using Brireria.Base.Log;
using Config;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Brireria.Core.AiBeautify.Asset;

/// <summary>
/// AI 美化产物的本地目录管理。
/// 默认根目录为 <c>{ConfigFolder}/aiBeautify/</c>。
/// </summary>
public sealed class AiBeautifyAssetStore
{
    /// <summary>AI 美化产物根目录名。</summary>
    public const string RootFolderName = "aiBeautify";

    /// <summary>美化中临时文件夹后缀。</summary>
    public const string TempDirSuffix = ".tmp";

    /// <summary>无引用时删除原页 PNG 共享文件。</summary>
    private const int OrphanRemainingRowCount = 0;

    /// <summary>MD5 完整 hex 字符数。</summary>
    private const int Md5LowerHexLength = 32;

    /// <summary>资源根绝对路径。</summary>
    private readonly string _root;

    /// <summary>
    /// 创建资源仓储并预建子目录。
    /// </summary>
    public AiBeautifyAssetStore(string? rootPath = null)
    {
        // A null, empty or whitespace-only argument falls back to the config folder plus
        // "aiBeautify"; any other value is used exactly as given, without being made absolute.
        _root = string.IsNullOrWhiteSpace(rootPath)
            ? Path.Combine(CommonFolderHelper.ConfigFolder, RootFolderName)
            : rootPath;

        // Directory.CreateDirectory does nothing for folders that already exist, so building the
        // store again over the same root leaves existing content in place.
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(FontsDir);
        Directory.CreateDirectory(ImagesDir);
        Directory.CreateDirectory(PageImagesDir);

        NLogHelper.LogDebug(LogModuleType.CoreUi, $"【AiBeautify】AssetStore root={_root}");
    }

    /// <summary>资源根绝对路径。</summary>
    public string Root => _root;

    /// <summary>共享字体目录。</summary>
    public string FontsDir => Path.Combine(_root, "fonts");

    /// <summary>共享广告图目录。</summary>
    public string ImagesDir => Path.Combine(_root, "images");

    /// <summary>美化前原页图 PNG（按内容 MD5 去重）。</summary>
    public string PageImagesDir => Path.Combine(_root, "pageImages");

    /// <summary>指定 MD5 的共享 PNG 绝对路径。</summary>
    public string PageImagePath(string md5LowerHex) =>
        Path.Combine(PageImagesDir, NormalizeMd5LowerHex(md5LowerHex) + ".png");

    /// <summary>页级资源目录。</summary>
    public string PageDir(string playListUuid, string pageUuid) =>
        Path.Combine(_root, playListUuid, pageUuid);

    /// <summary>页级临时目录（美化流程中写入）。</summary>
    public string PageTempDir(string playListUuid, string pageUuid) =>
        Path.Combine(_root, playListUuid, pageUuid + TempDirSuffix);

    /// <summary>index.html 绝对路径。</summary>
    public string IndexHtmlPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageDir(playListUuid, pageUuid), "index.html");

    /// <summary>layers.json 绝对路径。</summary>
    public string LayersJsonPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageDir(playListUuid, pageUuid), "layers.json");

    /// <summary>result.json 绝对路径。</summary>
    public string ResultJsonPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageDir(playListUuid, pageUuid), "result.json");

    /// <summary>临时目录下的 index.html 路径。</summary>
    public string TempIndexHtmlPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageTempDir(playListUuid, pageUuid), "index.html");

    /// <summary>创建空的临时页面目录（如已存在则先清空）。</summary>
    public string PrepareTempPageDir(string playListUuid, string pageUuid)
    {
        // The temp folder sits beside the page folder, for example root/pl/page.tmp next to
        // root/pl/page, so both share one parent for the later Directory.Move.
        var temp = PageTempDir(playListUuid, pageUuid);
        // Leftovers from an earlier interrupted run are removed so the returned folder always
        // starts empty.
        if (Directory.Exists(temp))
        {
            Directory.Delete(temp, recursive: true);
        }

        Directory.CreateDirectory(temp);
        NLogHelper.LogDebug(LogModuleType.CoreUi,
            $"【AiBeautify】PrepareTempPageDir pl={playListUuid} page={pageUuid}");
        return temp;
    }

    /// <summary>将回包 <c>data</c> JSON 写入页目录 <c>result.json</c>（覆盖同名文件）。</summary>
    public void WriteResultJson(string playListUuid, string pageUuid, string resultDataJson)
    {
        // The page folder may not exist yet when a result arrives before any commit, so it is
        // created here; the ".writing" file is placed beside result.json in that folder.
        Directory.CreateDirectory(PageDir(playListUuid, pageUuid));
        var path = ResultJsonPath(playListUuid, pageUuid);
        // 采用同目录旁路 .writing 再 Copy 的方式写入——规避部分运行环境下 OpenWrite 对 result.json 持续占用导致的 IOException。
        var writingPath = path + ".writing";
        // A null payload is written as an empty file rather than throwing; the logged bytes value
        // is the string's character count, not its encoded size.
        File.WriteAllText(writingPath, resultDataJson ?? string.Empty);
        File.Copy(writingPath, path, overwrite: true);
        File.Delete(writingPath);
        NLogHelper.LogDebug(LogModuleType.CoreUi,
            $"【AiBeautify】WriteResultJson pl={playListUuid} page={pageUuid} bytes={(resultDataJson ?? string.Empty).Length}");
    }

    /// <summary>
    /// 将临时目录原子化替换为正式目录（失败自动回退）。新目录里会干净恢复 <c>result.json</c>，
    /// 确保轮询与持久化兜底始终可从产物目录反查终态。
    /// </summary>
    public bool CommitTempPageDir(string playListUuid, string pageUuid)
    {
        // Checks run in this order: a missing temp folder, or one without index.html, returns
        // false and leaves the current page folder untouched.
        var temp = PageTempDir(playListUuid, pageUuid);
        var dest = PageDir(playListUuid, pageUuid);

        if (!Directory.Exists(temp))
        {
            NLogHelper.LogInfo(LogModuleType.CoreUi,
                $"【AiBeautify】CommitTempPageDir missing tmp pl={playListUuid} page={pageUuid}");
            return false;
        }

        if (!File.Exists(Path.Combine(temp, "index.html")))
        {
            NLogHelper.LogInfo(LogModuleType.CoreUi,
                $"【AiBeautify】CommitTempPageDir missing index.html pl={playListUuid} page={pageUuid}");
            return false;
        }

        // This path points into the current page folder, not the temp folder; its result.json is
        // copied to a system temp file so it survives the folder swap below.
        var tmpResultPath = Path.Combine(dest, "result.json");
        string? resultBackupPath = null;
        if (File.Exists(tmpResultPath))
        {
            resultBackupPath = Path.GetTempFileName();
            File.Copy(tmpResultPath, resultBackupPath, overwrite: true);
        }

        // A stale .bak from an earlier failed commit is removed first, because Directory.Move
        // cannot move onto an existing folder.
        var backup = dest + ".bak";
        if (Directory.Exists(backup))
        {
            Directory.Delete(backup, recursive: true);
        }

        // The current page folder is moved aside rather than deleted, so it can be moved back if
        // the swap fails.
        if (Directory.Exists(dest))
        {
            Directory.Move(dest, backup);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // After this move the temp folder no longer exists, so a second commit without a new
            // PrepareTempPageDir returns false.
            Directory.Move(temp, dest);

            // 临时产物内本就不包含 result.json（流程里先 PrepareTempPageDir 再 WriteResultJson 到 dest），
            // 这里只保留防御性写入。
            if (resultBackupPath != null)
            {
                File.Copy(resultBackupPath, Path.Combine(dest, "result.json"), overwrite: true);
                File.Delete(resultBackupPath);
                resultBackupPath = null;
            }

            // The .bak is removed only after the new folder and result.json are in place; until
            // then it is the only copy of the previous output.
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, recursive: true);
            }

            NLogHelper.LogInfo(LogModuleType.CoreUi,
                $"【AiBeautify】CommitTempPageDir ok pl={playListUuid} page={pageUuid}");
            return true;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.CoreUi,
                $"【AiBeautify】CommitTempPageDir exception pl={playListUuid} page={pageUuid}", ex);
            // The old folder is moved back only when dest is absent, that is when the failure came
            // before or during the move of temp. If that move succeeded and a later step failed,
            // the new folder stays and the .bak remains on disk.
            if (!Directory.Exists(dest) && Directory.Exists(backup))
            {
                Directory.Move(backup, dest);
            }

            // The temporary result.json copy is discarded, and any failure to delete it is
            // swallowed so the original exception is the one rethrown.
            if (resultBackupPath != null && File.Exists(resultBackupPath))
            {
                try { File.Delete(resultBackupPath); } catch { /* ignore */ }
            }

            // Callers therefore see true, false only for a missing temp folder or index.html, or
            // an exception; false is never returned after the folder swap has started.
            throw;
        }
    }

    /// <summary>
    /// 删除指定页面的美化产物目录（连同可能残留的 <c>.tmp</c>）。
    /// 一般用于"恢复原页"或"产物损坏"场景，调用前请确认已在数据库层把行删除/清空字段。
    /// </summary>
    /// <param name="playListUuid">节目 UUID。</param>
    /// <param name="pageUuid">页 UUID。</param>
    public void DeletePageDir(string playListUuid, string pageUuid)
    {
        // Both the committed folder and its .tmp sibling are removed, and either one is skipped if
        // missing. No database rows are touched here.
        var dir = PageDir(playListUuid, pageUuid);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, recursive: true);
        }

        var temp = PageTempDir(playListUuid, pageUuid);
        if (Directory.Exists(temp))
        {
            Directory.Delete(temp, recursive: true);
        }

        NLogHelper.LogDebug(LogModuleType.CoreUi,
            $"【AiBeautify】DeletePageDir pl={playListUuid} page={pageUuid}");
    }

    /// <summary>
    /// 复制节目内分页产物目录（编辑保存新节目文件名时继承美化）。
    /// 源目录不存在则跳过。
    /// </summary>
    public void CopyPageDir(
        string oldPlayListUuid,
        string oldPageUuid,
        string newPlayListUuid,
        string newPageUuid)
    {
        var src = PageDir(oldPlayListUuid, oldPageUuid);
        if (!Directory.Exists(src))
        {
            NLogHelper.LogDebug(LogModuleType.CoreUi,
                $"【AiBeautify】CopyPageDir skip missing src pl={oldPlayListUuid} page={oldPageUuid}");
            return;
        }

        // An existing target is removed first, so files present only in the old target do not
        // survive next to the copied ones.
        var dest = PageDir(newPlayListUuid, newPageUuid);
        if (Directory.Exists(dest))
        {
            Directory.Delete(dest, recursive: true);
        }

        CopyDirectoryRecursive(src, dest);
        NLogHelper.LogInfo(LogModuleType.CoreUi,
            $"【AiBeautify】CopyPageDir ok {oldPlayListUuid}/{oldPageUuid} -> {newPlayListUuid}/{newPageUuid}");
    }

    /// <summary>递归复制目录（不含 <c>.tmp</c> 子目录）。</summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        // Files at every level are copied with overwrite. Only subfolders whose names end in
        // ".tmp" (any case) are skipped, so a file with that suffix is still copied.
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(destDir, name), overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var name = Path.GetFileName(dir);
            // The check runs at each recursion level, so a nested folder such as x/y.tmp is
            // skipped too.
            if (name.EndsWith(TempDirSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            CopyDirectoryRecursive(dir, Path.Combine(destDir, name));
        }
    }

    /// <summary>
    /// 将美化前原页 PNG 拷贝到 <c>pageImages/{md5}.png</c>（已存在则复用，返回完整 MD5）。
    /// </summary>
    public string WritePageImageFromFile(string sourcePngAbsolutePath)
    {
        // Identical content always yields the same MD5 and so the same pageImages file, which is
        // how several rows can share one PNG.
        if (string.IsNullOrWhiteSpace(sourcePngAbsolutePath))
        {
            throw new ArgumentException("源 PNG 路径为空。", nameof(sourcePngAbsolutePath));
        }

        var srcFull = Path.GetFullPath(sourcePngAbsolutePath);
        if (!File.Exists(srcFull))
        {
            throw new FileNotFoundException("源 PNG 不存在。", srcFull);
        }

        // The MD5 is taken from the file content, so the same bytes under two different source
        // paths map to one stored file.
        var md5 = ComputeFileMd5LowerHex(srcFull);
        var destPath = PageImagePath(md5);
        // The candidate path is checked against pageImages before any file is touched; with a
        // 32-character hex name it lies directly inside that folder.
        EnsurePathUnderPageImages(destPath);

        // An existing file with that name is reused as is; its content is not compared again.
        if (File.Exists(destPath))
        {
            NLogHelper.LogDebug(LogModuleType.CoreUi,
                $"【AiBeautify】WritePageImage reuse md5={md5}");
            return md5;
        }

        Directory.CreateDirectory(PageImagesDir);
        // The copy first goes to a ".writing" sibling and only then to the final name, and the
        // helper file is deleted afterwards.
        var writingPath = destPath + ".writing";
        File.Copy(srcFull, writingPath, overwrite: true);
        File.Copy(writingPath, destPath, overwrite: true);
        File.Delete(writingPath);

        NLogHelper.LogInfo(LogModuleType.CoreUi,
            $"【AiBeautify】WritePageImage ok md5={md5}");
        return md5;
    }

    /// <summary>
    /// 引用计数降为 0 时删除 <c>pageImages/{md5}.png</c>。
    /// </summary>
    public void ReleasePageImageIfOrphan(string md5LowerHex, int remainingRowCount)
    {
        // A blank MD5 returns without error instead of going through validation.
        if (string.IsNullOrWhiteSpace(md5LowerHex))
        {
            return;
        }

        // Only counts at or below zero go on: with remainingRowCount 1 the file is kept, while
        // with 0 or a negative value it is deleted.
        if (remainingRowCount > OrphanRemainingRowCount)
        {
            return;
        }

        // A non-blank but malformed MD5 throws ArgumentException here rather than being ignored.
        var path = PageImagePath(md5LowerHex);
        EnsurePathUnderPageImages(path);
        if (!File.Exists(path))
        {
            return;
        }

        File.Delete(path);
        NLogHelper.LogInfo(LogModuleType.CoreUi,
            $"【AiBeautify】ReleasePageImage orphan deleted md5={NormalizeMd5LowerHex(md5LowerHex)}");
    }

    /// <summary>文件内容 MD5 小写 hex（完整 32 位）。</summary>
    private static string ComputeFileMd5LowerHex(string absolutePath)
    {
        // MD5.HashData yields 16 bytes, which Convert.ToHexString renders as 32 uppercase hex
        // characters; lowering them gives the form NormalizeMd5LowerHex accepts.
        using var stream = File.OpenRead(absolutePath);
        var bytes = MD5.HashData(stream);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>校验并规范化完整 MD5 小写 hex。</summary>
    private static string NormalizeMd5LowerHex(string md5LowerHex)
    {
        // Surrounding whitespace and upper-case letters are accepted and lowered, so a 32-digit
        // uppercase hash maps to the same file name as its lowercase form. Any other length, or a
        // character outside 0-9 and a-f, throws.
        var normalized = md5LowerHex.Trim().ToLowerInvariant();
        if (normalized.Length != Md5LowerHexLength)
        {
            throw new ArgumentException("MD5 须为 32 位 hex。", nameof(md5LowerHex));
        }

        foreach (var ch in normalized)
        {
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
            {
                throw new ArgumentException("MD5 含非法字符。", nameof(md5LowerHex));
            }
        }

        return normalized;
    }

    /// <summary>
    /// 确保路径在 <see cref="PageImagesDir"/> 之下，防止路径穿越。
    /// </summary>
    private void EnsurePathUnderPageImages(string absoluteCandidate)
    {
        // A separator is appended after trimming so the prefix test needs a real folder boundary:
        // a path under a sibling such as pageImages2 starts with ".../pageImages" but not with
        // ".../pageImages/".
        var baseFull = Path.GetFullPath(PageImagesDir).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        // The comparison ignores case, so a candidate that differs from the base only in letter
        // case still passes.
        if (!Path.GetFullPath(absoluteCandidate).StartsWith(
            baseFull,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("pageImages 路径越界。");
        }
    }
}
