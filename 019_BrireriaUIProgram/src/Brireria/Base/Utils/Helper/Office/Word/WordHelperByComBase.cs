/*
 * Converts a document to page images in two stages. First it copies the source into the output
 * folder, opens the copy through the COM automation object whose ProgId the subclass supplies,
 * optionally resizes the pages and clears the margins, and exports it to temp.pdf. Then PdfHelper
 * turns that PDF into images at the requested pixel size. Parameter, type, install and copy
 * problems return result codes before any COM object is created. The finally block closes and
 * releases the COM document and application whether the export succeeds or throws.
 */
using System.IO;
using System.Runtime.InteropServices;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper.Office.Pdf;

namespace Brireria.Base.Utils.Helper.Office.Word;

/// <summary>
/// 通过文字处理程序的 COM 自动化（Word 与 WPS 文字对象模型相同）把文档导出为 PDF，再逐页转为图片。
/// 自动排版时页面尺寸设为输出尺寸（像素按 96 DPI 折算为磅）；不保留边距时四边距为 0。
/// </summary>
public abstract class WordHelperByComBase : IOfficeHelper
{
    /// <summary>
    /// Format code passed to ExportAsFixedFormat to request PDF output.
    /// </summary>
    private const int WdExportFormatPdf = 17;
    /// <summary>
    /// Converts pixels to points at 96 pixels per inch, so 1920 px becomes 1920 × 0.75 = 1440 pt.
    /// </summary>
    private const double PointsPerPixel = 72.0 / 96.0;

    /// <summary>
    /// 自动化程序的 ProgID
    /// </summary>
    protected abstract string ProgId { get; }

    public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages,
        IOfficeConversionParameters conversionParameters)
    {
        // The list is assigned first, so the out parameter holds an empty list on every early
        // return.
        outputImages = new List<string>();
        if (!ParameterVerification(filePath, outputPath, conversionParameters, out var parameterResult))
        {
            return parameterResult;
        }

        // Parameters of any other type that passed the common check are rejected here.
        if (conversionParameters is not WordConversionParameters wordParams)
        {
            return OfficeHelperResultCode.InconsistentRequestParameterTypes;
        }

        // A null type means the ProgId is not registered on this machine; the same result code is
        // used later when a COM call fails.
        var appType = Type.GetTypeFromProgID(ProgId);
        if (appType == null)
        {
            return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
        }

        // 程序操作的是输出目录中的副本，源文件不被打开
        var copyPath = Path.Combine(outputPath, Path.GetFileName(filePath));
        // The intermediate PDF uses the fixed name temp.pdf inside the output folder.
        var pdfPath = Path.Combine(outputPath, "temp.pdf");
        try
        {
            FileManager.CopyFile(filePath, copyPath);
        }
        catch (Exception e)
        {
            NLogHelper.LogError("文件复制失败 Exception", e);
            return OfficeHelperResultCode.FileOccupied;
        }

        dynamic app = null;
        dynamic document = null;
        try
        {
            app = Activator.CreateInstance(appType);
            app.Visible = false;
            app.DisplayAlerts = 0;
            // The arguments are FileName, ConfirmConversions and ReadOnly, so the copy opens
            // read-only without a conversion prompt.
            document = app.Documents.Open(copyPath, false, true);
            // Both dimensions must be positive. For example, 1920×1080 px sets the page to
            // 1440×810 pt; with a zero or negative dimension the page keeps its own size.
            if (wordParams.IsAutomaticTypesetting && wordParams.Width > 0 && wordParams.Height > 0)
            {
                document.PageSetup.PageWidth = wordParams.Width * PointsPerPixel;
                document.PageSetup.PageHeight = wordParams.Height * PointsPerPixel;
            }

            if (!wordParams.IsHasMargin)
            {
                document.PageSetup.TopMargin = 0;
                document.PageSetup.BottomMargin = 0;
                document.PageSetup.LeftMargin = 0;
                document.PageSetup.RightMargin = 0;
            }

            // The export throws COMException when the automation call fails, and that is caught
            // below.
            document.ExportAsFixedFormat(pdfPath, WdExportFormatPdf);
        }
        catch (COMException e)
        {
            NLogHelper.LogError($"{ProgId} 导出 PDF 失败 COMException", e);
            return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
        }
        catch (Exception e)
        {
            NLogHelper.LogError($"{ProgId} 导出 PDF 失败", e);
            return OfficeHelperResultCode.OtherError;
        }
        finally
        {
            // Close(false) discards changes, so the margin and page edits never reach the copy on
            // disk; the document is released before the application quits.
            if (document != null)
            {
                document.Close(false);
                Marshal.ReleaseComObject(document);
            }

            if (app != null)
            {
                app.Quit();
                Marshal.ReleaseComObject(app);
            }
        }

        // The PDF stage receives the same pixel bounds and overwrites outputImages with its own
        // list.
        var result = new PdfHelper().GetImages(pdfPath, outputPath, out outputImages,
            new PdfConversionParameters(wordParams.Width, wordParams.Height), CancellationToken.None);
        TryDelete(pdfPath);
        TryDelete(copyPath);
        return result;
    }

    public bool ParameterVerification(string filePath, string outputPath,
        IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
    {
        return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters,
            out officeHelperResultCode);
    }

    /// <summary>
    /// A failed delete is only logged as a warning, so cleanup never changes the conversion result.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e)
        {
            NLogHelper.LogWarn($"删除临时文件失败:{path}", e);
        }
    }
}
