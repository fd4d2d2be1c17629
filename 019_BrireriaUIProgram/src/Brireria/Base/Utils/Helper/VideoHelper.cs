/*
 * Gets a video's duration, its frame size and a cover image by running ffmpeg through AudioHelper.
 * GetVideoInfoByffmpeg parses ffmpeg's text output. GetThumbnailByffmpeg writes one scaled frame
 * to a JPEG whose name comes from the file's MD5. Both catch exceptions and log them, returning
 * zeros or an empty string instead.
 */
using System.IO;
using System.Text.RegularExpressions;
using Brireria.Base.Log;
using Config;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 视频信息与封面：与 <see cref="AudioHelper"/> 一样由安装目录下的 ffmpeg.exe 读取
    /// </summary>
    public class VideoHelper
    {
        /// <summary>
        /// 时长与画面尺寸：ffmpeg -i 输出的 "Duration: 00:00:12.34" 与视频流的 "1920x1080"；读不到的项为 0
        /// </summary>
        public (TimeSpan Duration, int Width, int Height) GetVideoInfoByffmpeg(string filePath)
        {
            try
            {
                var output = AudioHelper.RunByffmpeg("-i", filePath);
                // Takes the first size of two to five digits after "Video:" on a stream line. For
                // example, "Stream #0:0: Video: h264, yuv420p, 1920x1080" gives 1920 and 1080.
                var size = Regex.Match(output, @"Stream #.*Video:.*?\b(\d{2,5})x(\d{2,5})\b");
                return size.Success
                    ? (AudioHelper.ParseDuration(output), int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value))
                    : (AudioHelper.ParseDuration(output), 0, 0);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("读取视频信息失败: " + filePath, ex);
                return (TimeSpan.Zero, 0, 0);
            }
        }

        /// <summary>
        /// 首帧封面：等比缩到 maxSize × maxSize 以内，写入 Medias/Thumbnail/&lt;md5&gt;.jpg 并返回其路径
        /// （与图片缩略图同名规则，已有时直接复用）；生成失败时为空字符串。
        /// </summary>
        public string GetThumbnailByffmpeg(string filePath, int maxSize)
        {
            var thumbPath = CommonFolderHelper.GetMediasThumbnailPath(FileManager.GetMD5WithFilePath(filePath) + ".jpg");
            // An existing file at that path is returned without running ffmpeg again.
            if (!File.Exists(thumbPath))
            {
                try
                {
                    // -y overwrites the output and -frames:v 1 grabs a single frame. The scale
                    // filter keeps the aspect ratio, so 1920×1080 with maxSize 320 becomes
                    // 320×180.
                    AudioHelper.RunByffmpeg("-y", "-i", filePath, "-frames:v", "1",
                        "-vf", $"scale={maxSize}:{maxSize}:force_original_aspect_ratio=decrease", thumbPath);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("生成视频封面失败: " + filePath, ex);
                }
            }
            // Checking the file again also covers ffmpeg finishing without writing any output.
            return File.Exists(thumbPath) ? thumbPath : string.Empty;
        }
    }
}
