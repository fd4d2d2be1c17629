using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Config;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 图片帮助类（缩略图）
/// </summary>
public static class ImageHelper
{
    /// <summary>
    /// 生成不超过 maxWidth × maxHeight 的等比 JPG 缩略图，写入 Medias/Thumbnail/&lt;md5&gt;.jpg 并返回其路径；
    /// 同一内容已有缩略图时直接复用。position 为视频取帧位置，静态图片（含 GIF 首帧）不使用。
    /// </summary>
    public static string GetThumbnail(string filePath, TimeSpan position, int maxWidth, int maxHeight)
    {
        var md5 = FileManager.GetMD5WithFilePath(filePath);
        var thumbPath = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg");
        if (File.Exists(thumbPath))
            return thumbPath;

        using var source = Image.FromFile(filePath);
        // The image only shrinks to fit the box, never grows. Example: 1920x1080 in 360x360 gives
        // 360x203.
        var scale = Math.Min(1.0, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));

        using var thumb = new Bitmap(w, h);
        using (var g = Graphics.FromImage(thumb))
        {
            // JPG has no alpha, so transparent areas become white instead of black.
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, w, h);
        }

        thumb.Save(thumbPath, ImageFormat.Jpeg);
        return thumbPath;
    }
}
