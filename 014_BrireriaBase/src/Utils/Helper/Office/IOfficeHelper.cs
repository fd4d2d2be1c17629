/*
 * Defines the converter contract, made up of GetImages and ParameterVerification, plus static
 * image helpers shared by implementations. Clipboard images are read on a dedicated STA thread,
 * encoded there to PNG bytes, and rebuilt as a Bitmap on the calling thread.
 * CompressClipboardImage and CompressImageFile both go through SaveScaledPng, which scales
 * proportionally to a width with an optional height bound. MergeAndSplitImagesByStream scales each
 * source to a common width and streams its rows into fixed-size pages, saving each page as soon as
 * it fills, so only one page and one source image are held at a time. Most failures are logged and
 * returned as false or a result code.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Brireria.Base.Log;
using Clipboard = System.Windows.Clipboard;

namespace Brireria.Base.Utils.Helper.Office;

/// <summary>
/// Office 文件转图片的转换器；静态成员为各转换器共用的参数校验与图片处理（剪贴板取图、缩放、合并切割）
/// </summary>
public interface IOfficeHelper
{
    OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages,
        IOfficeConversionParameters conversionParameters);

    bool ParameterVerification(string filePath, string outputPath,
        IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode);

    /// <summary>
    /// 通用参数校验：源文件须存在、参数不为空，并创建输出目录
    /// </summary>
    static bool ParameterVerificationCommon(string filePath, string outputPath,
        IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
    {
        // The source file is checked first, so a missing file is reported even when the parameters
        // are also null.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            officeHelperResultCode = OfficeHelperResultCode.SourceFileNotFound;
            return false;
        }

        if (conversionParameters == null)
        {
            officeHelperResultCode = OfficeHelperResultCode.InconsistentRequestParameterTypes;
            return false;
        }

        try
        {
            // CreateDirectory does nothing if the directory exists. A null or empty outputPath
            // throws and becomes CreateOutputPathFailed.
            Directory.CreateDirectory(outputPath);
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"输出路径创建失败:{outputPath}", e);
            officeHelperResultCode = OfficeHelperResultCode.CreateOutputPathFailed;
            return false;
        }

        officeHelperResultCode = OfficeHelperResultCode.Success;
        return true;
    }

    /// <summary>
    /// 剪贴板图像按 width 等比缩放（height 大于 0 时同时不超过 height）后存为 PNG，outHeight 为实际高度
    /// </summary>
    static bool CompressClipboardImage(string savePath, int width, int height, out int outHeight)
    {
        // outHeight stays 0 on every failure path.
        outHeight = 0;
        try
        {
            using var image = GetClipboardImage();
            if (image == null)
            {
                NLogHelper.LogError("CompressClipboardImage 剪贴板无图像");
                return false;
            }

            // Width 1000 and height 0 turn a 2000×600 clipboard image into 1000×300, so outHeight
            // is 300.
            return SaveScaledPng(image, savePath, width, height, out outHeight);
        }
        catch (Exception e)
        {
            NLogHelper.LogError("CompressClipboardImage 失败", e);
            return false;
        }
    }

    /// <summary>
    /// 剪贴板图像按原始尺寸存为 PNG
    /// </summary>
    static bool SaveClipboardImageOriginalPng(string savePath)
    {
        try
        {
            using var image = GetClipboardImage();
            if (image == null)
            {
                NLogHelper.LogError("SaveClipboardImageOriginalPng 剪贴板无图像");
                return false;
            }

            // Saved at the clipboard image's own pixel size, without scaling.
            image.Save(savePath, ImageFormat.Png);
            return true;
        }
        catch (Exception e)
        {
            NLogHelper.LogError("SaveClipboardImageOriginalPng 失败", e);
            return false;
        }
    }

    /// <summary>
    /// 图片文件等比缩放到 width×height 之内后存为 PNG，outHeight 为实际高度
    /// </summary>
    static bool CompressImageFile(string sourcePath, string savePath, int width, int height, out int outHeight)
    {
        outHeight = 0;
        try
        {
            using var image = new Bitmap(sourcePath);
            return SaveScaledPng(image, savePath, width, height, out outHeight);
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"CompressImageFile 失败:{sourcePath}", e);
            return false;
        }
    }

    /// <summary>
    /// 源图按顺序逐张读入（缩放到 targetWidth 宽），自上而下接续切成 targetWidth×targetHeight 的分页
    /// 0.png、1.png… 存入 outputPath 并加入 outputImages；末页不足部分以 background 填充。
    /// 不拼出整张长图。deleteSourceImages 为 true 时完成后删除源图
    /// </summary>
    static OfficeHelperResultCode MergeAndSplitImagesByStream(List<string> sourceImages, string outputPath,
        List<string> outputImages, int targetWidth, int targetHeight, Color background, bool deleteSourceImages,
        string tag)
    {
        // Empty input or a non-positive page size is rejected before any file is opened.
        if (sourceImages.Count == 0 || targetWidth <= 0 || targetHeight <= 0)
        {
            NLogHelper.LogError($"[{tag}] 合并切割失败：源图数 {sourceImages.Count}，分页尺寸 {targetWidth}x{targetHeight}");
            return OfficeHelperResultCode.OtherError;
        }

        Bitmap page = null;
        Graphics graphics = null;
        var pageY = 0;
        var pageIndex = 0;
        try
        {
            foreach (var sourcePath in sourceImages)
            {
                using var original = new Bitmap(sourcePath);
                // A 1000×3000 source with targetWidth 500 scales to 500×1500. Max(1) keeps a very
                // flat image at least one row high.
                var scaledHeight = Math.Max(1, (int)Math.Round(original.Height * (double)targetWidth / original.Width));
                using var source = Resize(original, targetWidth, scaledHeight);
                var sourceY = 0;
                while (sourceY < scaledHeight)
                {
                    if (page == null)
                    {
                        page = new Bitmap(targetWidth, targetHeight);
                        graphics = Graphics.FromImage(page);
                        graphics.Clear(background);
                        pageY = 0;
                    }

                    // 当前页剩余高度与源图剩余高度取小，原样复制这一段
                    var drawHeight = Math.Min(targetHeight - pageY, scaledHeight - sourceY);
                    // Example with 1080-high pages: a 1500-high scaled source fills page 0 with
                    // rows 0–1080, and the remaining 420 rows start page 1. The next source then
                    // continues at pageY 420.
                    graphics.DrawImage(source, new Rectangle(0, pageY, targetWidth, drawHeight),
                        new Rectangle(0, sourceY, targetWidth, drawHeight), GraphicsUnit.Pixel);
                    pageY += drawHeight;
                    sourceY += drawHeight;

                    // A page is written only when completely filled. Otherwise it stays open for
                    // the next source image.
                    if (pageY == targetHeight)
                    {
                        SavePage(page, graphics, outputPath, outputImages, pageIndex++);
                        page = null;
                    }
                }
            }

            // The last page is saved even when partly filled. Rows below pageY keep the background
            // colour.
            if (page != null)
            {
                SavePage(page, graphics, outputPath, outputImages, pageIndex++);
                page = null;
            }

            NLogHelper.LogInfo($"[{tag}] 合并切割完成，共 {pageIndex} 页，分页尺寸 {targetWidth}x{targetHeight}");
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"[{tag}] MergeAndSplitImagesByStream 失败", e);
            // Only the unfinished page is released. Pages saved before the failure remain on disk
            // and in outputImages, and source images are not deleted.
            graphics?.Dispose();
            page?.Dispose();
            return OfficeHelperResultCode.OtherError;
        }

        // Sources are deleted only after a successful run. A failed delete is only logged as a
        // warning and the result is still Success.
        if (deleteSourceImages)
        {
            foreach (var sourcePath in sourceImages)
            {
                try
                {
                    File.Delete(sourcePath);
                }
                catch (Exception e)
                {
                    NLogHelper.LogWarn($"[{tag}] 删除临时图片失败:{sourcePath}", e);
                }
            }
        }

        return OfficeHelperResultCode.Success;
    }

    private static void SavePage(Bitmap page, Graphics graphics, string outputPath, List<string> outputImages,
        int pageIndex)
    {
        // The Graphics is disposed before the page is saved and the page is disposed afterwards,
        // so neither object outlives this call.
        graphics.Dispose();
        using (page)
        {
            var pagePath = Path.Combine(outputPath, $"{pageIndex}.png");
            page.Save(pagePath, ImageFormat.Png);
            outputImages.Add(pagePath);
        }
    }

    private static bool SaveScaledPng(Image image, string savePath, int width, int height, out int outHeight)
    {
        // A 2000×1000 image with width 1000 and height 400 gives scale min(0.5, 0.4) = 0.4,
        // producing 800×400. A height of 0 or less scales by width only.
        var scale = (double)width / image.Width;
        if (height > 0)
        {
            scale = Math.Min(scale, (double)height / image.Height);
        }

        // Max(1) avoids a zero-size Bitmap, which cannot be constructed.
        var scaledWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
        outHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
        using var scaled = Resize(image, scaledWidth, outHeight);
        scaled.Save(savePath, ImageFormat.Png);
        return true;
    }

    private static Bitmap Resize(Image image, int width, int height)
    {
        var target = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(target);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // 边缘取镜像像素，避免缩放后上下边出现半透明细线（分页拼接处可见）
        using var attributes = new ImageAttributes();
        attributes.SetWrapMode(WrapMode.TileFlipXY);
        graphics.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height,
            GraphicsUnit.Pixel, attributes);
        return target;
    }

    /// <summary>
    /// 读取剪贴板图像；剪贴板须在 STA 线程访问，而转换在后台线程执行，故另起 STA 线程读取。无图像返回 null
    /// </summary>
    private static Bitmap GetClipboardImage()
    {
        // The PNG bytes are filled in by the STA thread. Join below makes them visible here once
        // that thread has finished.
        byte[] png = null;
        var thread = new Thread(() =>
        {
            try
            {
                // If the clipboard has no image, png stays null and the method returns null.
                if (!Clipboard.ContainsImage())
                {
                    return;
                }

                // The WPF BitmapSource is encoded to PNG bytes so it can be passed to the calling
                // thread and reopened with System.Drawing.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(Clipboard.GetImage()));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                png = stream.ToArray();
            }
            catch (Exception e)
            {
                NLogHelper.LogError("读取剪贴板图像失败", e);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the clipboard read has finished.
        thread.Join();

        if (png == null)
        {
            return null;
        }

        using var pngStream = new MemoryStream(png);
        // Image.FromStream needs its stream for the image's lifetime. Copying into a new Bitmap
        // detaches the result, so both the stream and the temporary image can be disposed.
        using var image = Image.FromStream(pngStream);
        return new Bitmap(image);
    }
}
