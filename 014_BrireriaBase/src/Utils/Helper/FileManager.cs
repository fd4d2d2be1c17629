/*
 * Static helpers that read and write text and JSON files, copy files, and hash strings or file
 * contents with MD5. Most helpers catch exceptions, log them through NLogHelper under the File
 * module, and return an empty string, false or default. ObjectFromFilePath and CopyFile let
 * exceptions reach the caller. GetMD5WithFilePath keeps a process-wide cache keyed by full path,
 * and reuses an entry only while the file's UTC write time and length still match.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Brireria.Base.Log;
using Newtonsoft.Json;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 文件读写、MD5 与大小等帮助类
/// </summary>
public static class FileManager
{
    /// <summary>
    /// 文件 MD5 缓存：完整路径 → (修改时间, 大小, MD5)；文件变化后缓存失效
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime LastWriteTime, long Length, string Md5)> _md5Cache = new();

    /// <summary>
    /// 计算文件内容 MD5（32 位小写十六进制）；失败返回空串
    /// </summary>
    public static string GetMD5WithFilePath(this string filePath, bool useCache = true)
    {
        try
        {
            // For a missing file, reading Length throws FileNotFoundException, so the method logs
            // it and returns an empty string.
            var info = new System.IO.FileInfo(filePath);
            // With useCache false the lookup is skipped, but the freshly computed hash is still
            // written into the cache below.
            if (useCache && _md5Cache.TryGetValue(info.FullName, out var cached)
                         && cached.LastWriteTime == info.LastWriteTimeUtc && cached.Length == info.Length)
            {
                return cached.Md5;
            }

            string md5;
            using (var stream = File.OpenRead(info.FullName))
            {
                // MD5 yields 16 bytes, which become 32 hex characters. ToHexString produces
                // uppercase, so the result is lowered.
                md5 = Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
            }

            _md5Cache[info.FullName] = (info.LastWriteTimeUtc, info.Length, md5);
            return md5;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"GetMD5WithFilePath failed: {filePath}", e);
            return string.Empty;
        }
    }

    /// <summary>
    /// 计算字符串（UTF-8）MD5（32 位小写十六进制）
    /// </summary>
    public static string GetMD5WithString(string str)
    {
        // Null is hashed as an empty string, so null and "" give the same MD5.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(str ?? string.Empty))).ToLowerInvariant();
    }

    /// <summary>
    /// 文件大小（字节）；文件不存在返回 0
    /// </summary>
    public static long GetFileSizeByFilePath(string filePath)
    {
        // File.Exists returns false for a null or invalid path, so those cases give 0 rather than
        // throwing.
        return File.Exists(filePath) ? new System.IO.FileInfo(filePath).Length : 0L;
    }

    /// <summary>
    /// 写入文本（UTF-8，覆盖），目录不存在时创建
    /// </summary>
    public static bool WriteToFile(string filePath, string content)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Null content produces an empty file. File.WriteAllText writes UTF-8 without a byte
            // order mark.
            File.WriteAllText(filePath, content ?? string.Empty);
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"WriteToFile failed: {filePath}", e);
            return false;
        }
    }

    /// <summary>
    /// 对象序列化为 JSON 后写入文件
    /// </summary>
    public static bool WriteJsonToFile(string filePath, object obj)
    {
        // Serialization runs before WriteToFile's try block, so a serialization exception reaches
        // the caller instead of returning false.
        return WriteToFile(filePath, JsonConvert.SerializeObject(obj));
    }

    /// <summary>
    /// 读取文本；文件不存在或读取失败返回空串
    /// </summary>
    public static string StringFromFile(string filePath)
    {
        try
        {
            return File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"StringFromFile failed: {filePath}", e);
            return string.Empty;
        }
    }

    /// <summary>
    /// 读取 JSON 文件为对象；文件不存在、为空或解析失败返回默认值
    /// </summary>
    public static T ObjectFromFile<T>(string filePath)
    {
        var json = StringFromFile(filePath);
        // A missing, empty or whitespace-only file returns default without logging anything.
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"ObjectFromFile failed: {filePath}", e);
            return default;
        }
    }

    /// <summary>
    /// 读取 JSON 文件为对象；文件不存在返回默认值，解析失败时异常抛给调用方
    /// </summary>
    public static T ObjectFromFilePath<T>(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return default;
        }

        // Invalid JSON and read errors both throw to the caller.
        return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
    }

    /// <summary>
    /// 读取 Base64(UTF-8 JSON) 文件为对象；文件不存在、为空或解码/解析失败返回默认值
    /// </summary>
    public static T ObjectFromFileByBase64<T>(string filePath)
    {
        var base64 = StringFromFile(filePath);
        if (string.IsNullOrWhiteSpace(base64))
        {
            return default;
        }

        try
        {
            // The text is decoded as Base64 into bytes, the bytes as UTF-8 into JSON, and the JSON
            // into T. Bad Base64 throws FormatException, which is caught below.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim()));
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception e)
        {
            NLogHelper.LogError(LogModuleType.File, $"ObjectFromFileByBase64 failed: {filePath}", e);
            return default;
        }
    }

    /// <summary>
    /// 复制文件（覆盖），目标目录不存在时创建；源与目标相同时不做任何事。失败时抛出异常
    /// </summary>
    public static void CopyFile(string sourcePath, string targetPath)
    {
        // Full paths are compared case-insensitively, so "a.txt" and the absolute path "…\A.TXT"
        // in the current directory count as the same file and nothing is copied.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.Copy(sourcePath, targetPath, true);
    }
}
