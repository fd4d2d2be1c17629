/*
 * Chooses the file a picture preview shows: the original if it exists on disk, then the thumbnail,
 * and otherwise the original path as given.
 */
using System.IO;
namespace Brireria.Core.Program.Helper
{
    /// <summary>
    /// 图片控件预览所用的文件
    /// </summary>
    public static class MediaPreviewSourceHelper
    {
        /// <summary>
        /// 原文件存在时用原文件，否则用缩略图；两者都不存在时返回原文件路径（可能为空串）
        /// </summary>
        public static string ResolvePicturePreviewSource(string filePath, string thumbnailPath)
        {
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                return filePath;
            }

            if (!string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath))
            {
                return thumbnailPath;
            }

            // A null path becomes an empty string. A non-empty path to a missing file is still
            // returned unchanged.
            return filePath ?? string.Empty;
        }
    }
}
