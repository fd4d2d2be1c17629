/*
 * Wraps common file and directory operations so that most failures are logged and come back as
 * false or nothing instead of being thrown. Copy and move create the target's parent folder first,
 * and CopyFolder recurses through Copy. The video-convert helpers build their paths through
 * CommonFolderHelper and reuse the existence and delete helpers. The class also sorts files by
 * extension, tells network paths from local ones, and polls until a file can be opened
 * exclusively.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Models.Enum;
using Config;

namespace Brireria.Base.Uitls;

/// <summary>
/// 文件 / 目录操作帮助类
/// </summary>
public static class FileHelper
{
    public static bool IsExistFile(string filePath)
    {
        // A null or empty path short-circuits to false before File.Exists is called.
        return !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
    }

    public static bool IsExistDirectory(string directoryPath)
    {
        return !string.IsNullOrEmpty(directoryPath) && Directory.Exists(directoryPath);
    }

    /// <summary>
    /// 删除文件；文件不存在视为成功，删除失败返回 false（不抛异常）
    /// </summary>
    public static bool TryDeleteFile(string filePath)
    {
        try
        {
            if (IsExistFile(filePath))
            {
                File.Delete(filePath);
            }

            // A file that was never there counts as deleted.
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"TryDeleteFile failed: {filePath}", e);
            return false;
        }
    }

    public static void DeleteFile(string filePath)
    {
        // Drops the result, so failures show up only in the log.
        TryDeleteFile(filePath);
    }

    /// <summary>
    /// 递归删除目录；不存在或失败时只记录日志
    /// </summary>
    public static void DeleteDirectory(string directoryPath)
    {
        try
        {
            if (IsExistDirectory(directoryPath))
            {
                Directory.Delete(directoryPath, true);
            }
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"DeleteDirectory failed: {directoryPath}", e);
        }
    }

    /// <summary>
    /// 移动/重命名文件（覆盖目标），目标目录不存在时创建
    /// </summary>
    public static bool RenameFile(string sourcePath, string targetPath)
    {
        try
        {
            // Creating the parent folder first lets a move into a new folder succeed.
            CreateParentDirectory(targetPath);
            File.Move(sourcePath, targetPath, true);
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"RenameFile failed: {sourcePath} -> {targetPath}", e);
            return false;
        }
    }

    public static bool Copy(string sourcePath, string targetPath, bool overwrite)
    {
        try
        {
            CreateParentDirectory(targetPath);
            File.Copy(sourcePath, targetPath, overwrite);
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"Copy failed: {sourcePath} -> {targetPath}", e);
            return false;
        }
    }

    /// <summary>
    /// 递归复制目录（覆盖同名文件）；源目录不存在时不做任何事
    /// </summary>
    public static void CopyFolder(string sourceDirectory, string targetDirectory)
    {
        if (!IsExistDirectory(sourceDirectory))
        {
            return;
        }

        // The target is created even when the source is empty, so an empty tree copies as empty
        // folders.
        Directory.CreateDirectory(targetDirectory);
        foreach (var file in Directory.GetFiles(sourceDirectory))
        {
            // A failed file is logged inside Copy and the loop goes on to the next file, so one
            // bad file does not stop the rest.
            Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)), true);
        }

        foreach (var directory in Directory.GetDirectories(sourceDirectory))
        {
            CopyFolder(directory, Path.Combine(targetDirectory, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// 文件大小（字节）；文件不存在返回 0
    /// </summary>
    public static long GetFileSize(string filePath)
    {
        // A missing file or an empty path reports 0, the same as an empty file.
        return IsExistFile(filePath) ? new FileInfo(filePath).Length : 0L;
    }

    public static string GetFileName(string filePath)
    {
        return Path.GetFileName(filePath);
    }

    public static DateTime GetFileLastUpdateTime(string filePath)
    {
        return File.GetLastWriteTime(filePath);
    }

    /// <summary>
    /// 按扩展名判断资源类型；isCheckExists 为 true 且文件不存在时返回 NONE
    /// </summary>
    public static MediaStoreType GetFileType(string filePath, bool isCheckExists)
    {
        if (isCheckExists && !IsExistFile(filePath))
        {
            return MediaStoreType.NONE;
        }

        // Case is folded first: "Clip.MP4" gives ".mp4" and so VIDEO, while a name without an
        // extension gives "" and so NONE.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" or ".png" or ".bmp" or ".webp" => MediaStoreType.PICTURE,
            ".gif" => MediaStoreType.GIF,
            ".mp4" or ".avi" or ".mov" or ".mkv" or ".wmv" or ".flv" or ".mpg" or ".mpeg" or ".ts" or ".m4v" => MediaStoreType.VIDEO,
            ".doc" or ".docx" => MediaStoreType.WORD,
            ".xls" or ".xlsx" => MediaStoreType.EXCEL,
            ".ppt" or ".pptx" => MediaStoreType.PPT,
            ".pdf" => MediaStoreType.PDF,
            ".db" => MediaStoreType.DATABASE,
            _ => MediaStoreType.NONE
        };
    }

    /// <summary>
    /// 等待文件可被独占打开（未被其他进程占用）；超时返回 false
    /// </summary>
    public static async Task<bool> WaitForFile(string filePath, int retryCount = 10, int retryDelayMs = 500)
    {
        for (var i = 0; i < retryCount; i++)
        {
            try
            {
                // FileShare.None makes the open fail while any other handle is open. A missing
                // file throws FileNotFoundException, which is an IOException, so it is retried too
                // and ends as false. With the defaults the wait is at most about 10 × 500 ms = 5
                // s.
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                // The delay also runs after the last failed try, before false is returned.
                await Task.Delay(retryDelayMs);
            }
        }

        return false;
    }

    /// <summary>
    /// 在文件名（扩展名之前）追加后缀：a/b.zip + "_temp" → a/b_temp.zip
    /// </summary>
    public static string AddSuffix(string filePath, string suffix)
    {
        var name = Path.GetFileNameWithoutExtension(filePath) + suffix + Path.GetExtension(filePath);
        var directory = Path.GetDirectoryName(filePath);
        // A bare name like "b.zip" has no directory, so "b_temp.zip" is returned on its own.
        return string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
    }

    /// <summary>
    /// 是否为网络地址（http/https/ftp/rtsp 等非本地文件 URI）
    /// </summary>
    public static bool IsNetworkPath(string path)
    {
        return !string.IsNullOrEmpty(path)
               && Uri.TryCreate(path, UriKind.Absolute, out var uri)
               && !uri.IsFile;
    }

    /// <summary>
    /// 是否为 UNC 路径（\\server\share）或映射的网络驱动器
    /// </summary>
    public static bool IsUncOrNetworkMappedPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Both slash styles count here without touching the disk.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            // Relative paths are resolved against the current directory, so "a.mp4" while the
            // current directory is on a mapped network drive also returns true.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"IsUncOrNetworkMappedPath failed: {path}", e);
            return false;
        }
    }

    /// <summary>
    /// 超规格视频转码正式缓存文件是否存在
    /// </summary>
    public static bool IsExistVideoConvertFile(string fileName)
    {
        // The false flag selects the finished cache path and true the temporary output, as the two
        // video-convert helpers here use it.
        return !string.IsNullOrEmpty(fileName) && File.Exists(CommonFolderHelper.GetVideoConvertPath(fileName, false));
    }

    /// <summary>
    /// 删除超规格视频转码临时输出文件
    /// </summary>
    public static void DeleteVideoConvertTempFile(string fileName)
    {
        if (!string.IsNullOrEmpty(fileName))
        {
            TryDeleteFile(CommonFolderHelper.GetVideoConvertPath(fileName, true));
        }
    }

    private static void CreateParentDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no folder to create, so the file lands in the current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
