using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brireria.Base.Log;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;

namespace Brireria.Base.Utils.Helper.Office.Pdf;

/// <summary>
/// PDF 逐页渲染为 PNG（0.png、1.png…），每页等比缩放到参数宽高之内、透明处铺白底
/// </summary>
public class PdfHelper
{
    public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages,
        PdfConversionParameters conversionParameters, CancellationToken cancellationToken)
    {
        outputImages = new List<string>();
        if (!IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters, out var parameterResult))
        {
            return parameterResult;
        }

        try
        {
            using var docReader = DocLib.Instance.GetDocReader(filePath,
                new PageDimensions(conversionParameters.Width, conversionParameters.Height));
            var pageCount = docReader.GetPageCount();
            for (var i = 0; i < pageCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var pageReader = docReader.GetPageReader(i);
                var width = pageReader.GetPageWidth();
                var height = pageReader.GetPageHeight();
                var bgra = pageReader.GetImage();
                FillWhiteBackground(bgra);

                var imagePath = Path.Combine(outputPath, $"{i}.png");
                var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(imagePath))
                {
                    encoder.Save(stream);
                }

                outputImages.Add(imagePath);
            }

            return OfficeHelperResultCode.Success;
        }
        catch (OperationCanceledException)
        {
            return OfficeHelperResultCode.Cancelled;
        }
        catch (DocnetLoadDocumentException e) when (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            NLogHelper.LogError($"PDF 已加密:{filePath}", e);
            return OfficeHelperResultCode.EncryptedPdf;
        }
        catch (DocnetException e)
        {
            NLogHelper.LogError($"PDF 无法解析:{filePath}", e);
            return OfficeHelperResultCode.InvalidPdf;
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"PDF 转图片失败:{filePath}", e);
            return OfficeHelperResultCode.OtherError;
        }
    }

    /// <summary>
    /// 按 alpha 与白色混合，结果不透明
    /// </summary>
    private static void FillWhiteBackground(byte[] bgra)
    {
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            var alpha = bgra[i + 3];
            if (alpha == 255) continue;
            var white = 255 - alpha;
            bgra[i] = (byte)(bgra[i] + white);
            bgra[i + 1] = (byte)(bgra[i + 1] + white);
            bgra[i + 2] = (byte)(bgra[i + 2] + white);
            bgra[i + 3] = 255;
        }
    }
}
