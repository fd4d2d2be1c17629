using System;
using System.IO;
using System.Linq;
using Config;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// AI 生成媒体的下载路径：文件名取 URL 的 MD5。
    /// 图片先下载到缓存（无扩展名），再按文件头补上扩展名复制到 AiMedia/image；其他类型直接下载到 AiMedia/{类型}。
    /// </summary>
    public static class DownloadHelper
    {
        private const string AiImageFolder = "image";

        /// <summary>
        /// 已完成的 AI 图片（AiMedia/image/{md5}.*）；没有时返回空串
        /// </summary>
        public static string TryGetExistingAiImagePath(string url)
        {
            var folder = Path.GetDirectoryName(CommonFolderHelper.GetAiMediaPath("x", AiImageFolder));
            return Directory.GetFiles(folder, FileManager.GetMD5WithString(url) + ".*").FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// 非图片媒体的下载目标：AiMedia/{类型}/{md5}{URL 中的扩展名}
        /// </summary>
        public static string GetAiMediaDownloadPath(string type, string url)
        {
            return CommonFolderHelper.GetAiMediaPath(FileManager.GetMD5WithString(url) + GetUrlExtension(url), type?.ToLowerInvariant() ?? string.Empty);
        }

        /// <summary>
        /// 图片的缓存下载目标：同一 URL 总是同一文件，Cache/{md5}
        /// </summary>
        public static string GetStableCacheDownloadPath(string url)
        {
            return CommonFolderHelper.GetCachePath(FileManager.GetMD5WithString(url), "AiImage");
        }

        /// <summary>
        /// 按缓存文件的文件头定扩展名，复制为 AiMedia/image/{md5}{扩展名} 并返回该路径；已存在时不再复制
        /// </summary>
        public static string FinalizeAiImageDownload(string url, string cachePath)
        {
            var target = CommonFolderHelper.GetAiMediaPath(FileManager.GetMD5WithString(url) + GetImageExtension(cachePath), AiImageFolder);
            if (!File.Exists(target))
            {
                File.Copy(cachePath, target, true);
            }
            return target;
        }

        private static string GetUrlExtension(string url)
        {
            // The query string is not part of the file name, e.g. ".../a.mp4?sign=1" gives ".mp4".
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? Path.GetExtension(uri.AbsolutePath)
                : Path.GetExtension(url ?? string.Empty);
        }

        /// <summary>
        /// PNG、JPEG、GIF、BMP、WEBP 按文件头识别；其他按 .png
        /// </summary>
        private static string GetImageExtension(string filePath)
        {
            var head = new byte[12];
            using (var stream = File.OpenRead(filePath))
            {
                stream.ReadAtLeast(head, head.Length, false);
            }

            if (head[0] == 0xFF && head[1] == 0xD8) return ".jpg";
            if (head[0] == (byte)'G' && head[1] == (byte)'I' && head[2] == (byte)'F') return ".gif";
            if (head[0] == (byte)'B' && head[1] == (byte)'M') return ".bmp";
            if (head[0] == (byte)'R' && head[1] == (byte)'I' && head[2] == (byte)'F' && head[3] == (byte)'F'
                && head[8] == (byte)'W' && head[9] == (byte)'E' && head[10] == (byte)'B' && head[11] == (byte)'P') return ".webp";
            return ".png";
        }
    }
}
