using System.IO;
using System.Windows.Media.Imaging;
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Config;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>物化美化页时，用整页美化图生成该页缩略图（与编辑器截图同名：{pageUuid}.jpg）。</summary>
public sealed class WpfPageThumbnailWriter : IAiBeautifyPageThumbnailWriter
{
    /// <summary>
    /// The page image is re-encoded as JPEG at the page's thumbnail path. A missing image or a
    /// write failure is only logged, so materializing continues.
    /// </summary>
    public void Write(string pageImagePath, string playListUuid, string pageUuid)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(pageImagePath) || !File.Exists(pageImagePath))
            {
                NLogHelper.LogWarn(LogModuleType.AiBeautify, $"【AiBeautify】Thumbnail skipped: page image missing path={pageImagePath}");
                return;
            }

            var thumbnailPath = CommonFolderHelper.GetThumbnailPath(pageUuid + ".jpg", playListUuid);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(pageImagePath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();

            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(thumbnailPath)!);
            using var stream = File.Create(thumbnailPath);
            encoder.Save(stream);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Thumbnail write failed pl={playListUuid} page={pageUuid}", ex);
        }
    }
}
