using Brireria.Base.Log;
using Config;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 图片帮助类（缩略图）
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// 按比例缩小到不超过 maxWidth×maxHeight；已在范围内的不变，宽或高不为正时返回 (0, 0)
        /// </summary>
        public static (int Width, int Height) GetPicSize(int width, int height, int maxWidth, int maxHeight)
        {
            if (width <= 0 || height <= 0)
            {
                return (0, 0);
            }
            if (width <= maxWidth && height <= maxHeight)
            {
                return (width, height);
            }
            var scale = Math.Min((double)maxWidth / width, (double)maxHeight / height);
            return ((int)(width * scale), (int)(height * scale));
        }

        /// <summary>
        /// 生成不超过 maxWidth × maxHeight 的等比 JPG 缩略图，写入 Medias/Thumbnail/&lt;md5&gt;.jpg 并返回其路径；
        /// 同一内容已有缩略图时直接复用。position 为视频取帧位置，静态图片（GIF 取首帧）不使用。
        /// </summary>
        public static string GetThumbnail(string filePath, TimeSpan position, int maxWidth, int maxHeight)
        {
            var md5 = FileManager.GetMD5WithFilePath(filePath);
            var thumbPath = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg");
            if (File.Exists(thumbPath))
            {
                return thumbPath;
            }

            using var image = Image.Load<Rgba32>(filePath);
            // Max only shrinks to fit the box, never enlarges. Example: 1920x1080 in 360x360 gives
            // 360x203.
            if (image.Width > maxWidth || image.Height > maxHeight)
            {
                image.Mutate(x => x.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(maxWidth, maxHeight) }));
            }

            // JPG has no alpha, so transparent areas become white instead of black.
            image.Mutate(x => x.BackgroundColor(Color.White));
            image.SaveAsJpeg(thumbPath);
            return thumbPath;
        }

        /// <summary>
        /// 图片像素宽高（只读文件头）；文件不存在或无法识别时为 (0, 0)。
        /// </summary>
        public static (int Width, int Height) GetIntResolution(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return (0, 0);
            }

            try
            {
                var info = Image.Identify(filePath);
                return info == null ? (0, 0) : (info.Width, info.Height);
            }
            catch (Exception)
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// 设备可解的图片最大边长（与设备默认最大宽度一致）
        /// </summary>
        private const int MaxPicSide = 4096;

        /// <summary>
        /// 发布前图片的目标尺寸：宽或高超过 4096 时等比缩到 4096 × 4096 以内（如 8192x2048 → 4096x1024）；
        /// 无需缩放或文件无法识别时为 Size.Empty。
        /// </summary>
        public static System.Drawing.Size GetTargetPicSize(string filePath)
        {
            var (width, height) = GetIntResolution(filePath);
            if (width <= 0 || height <= 0 || (width <= MaxPicSide && height <= MaxPicSide))
            {
                return System.Drawing.Size.Empty;
            }

            var scale = Math.Min((double)MaxPicSide / width, (double)MaxPicSide / height);
            return new System.Drawing.Size(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        }

        /// <summary>
        /// 把图片缩放到 width × height 写入 destPath（格式按扩展名）；失败只记日志，不写出文件。
        /// </summary>
        public static void ResizeImage(string srcPath, string destPath, int width, int height)
        {
            try
            {
                using var image = Image.Load(srcPath);
                image.Mutate(x => x.Resize(width, height));
                image.Save(destPath);
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.OverspecMedia, $"ResizeImage {srcPath} -> {destPath} 失败", e);
            }
        }
    }
}
