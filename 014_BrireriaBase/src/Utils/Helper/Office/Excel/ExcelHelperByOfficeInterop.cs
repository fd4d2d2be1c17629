/*
 * Renders the first worksheet of an Excel workbook to PNG images by driving Excel through Office
 * Interop. The workbook is first copied into the output folder and only the copy is opened. The
 * sheet's content box is found by searching for the last non-empty row and column, and rows are
 * then captured in batches of 50 through the clipboard. In static mode the batches are stacked
 * into one image and compressed into a single output file. In scroll mode an optional image of the
 * frozen head rows is produced, and the batches are handed to a shared helper that merges them and
 * cuts them into pages.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper.Office.Excel;

public class ExcelHelperByOfficeInterop : IOfficeHelper
{
    /// <summary>
    /// File name of the single image produced by static mode, written directly under outputPath.
    /// </summary>
    private const string STATIC = "Static.png";

    public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages,
        IOfficeConversionParameters conversionParameters)
    {
        // The list is assigned before any check, so callers receive an empty, non-null list even
        // when an error code is returned early.
        outputImages = new List<string>();

        if (!ParameterVerification(filePath, outputPath, conversionParameters, out var parameterResult))
        {
            return parameterResult;
        }

        // The shared verification only checks the interface type, so Excel-specific settings such
        // as IsScroll and FixedRows require this cast.
        if (conversionParameters is not ExcelConversionParameters excelParams)
        {
            return OfficeHelperResultCode.InconsistentRequestParameterTypes;
        }

        // Excel opens the copy, never the caller's file, and the copy keeps the source file name
        // inside outputPath.
        var newFilePath = Path.Combine(outputPath, Path.GetFileName(filePath));
        try
        {
            FileManager.CopyFile(filePath, newFilePath);
        }
        catch (Exception e)
        {
            NLogHelper.LogError("文件复制失败 Exception", e);
            // Any copy failure is reported as FileOccupied, whatever the actual cause of the
            // exception was.
            return OfficeHelperResultCode.FileOccupied;
        }

        return GetExcelImagesByOfficeInterop(newFilePath, outputPath, outputImages, excelParams);
    }

    /// <summary>
    /// Starts Excel, opens the copied workbook and dispatches to the static or scroll capture.
    /// Every exit path goes through the finally block, which closes the workbook and quits Excel.
    /// </summary>
    private static OfficeHelperResultCode GetExcelImagesByOfficeInterop(string filePath,
        string outputPath, List<string> outputImages, ExcelConversionParameters conversionParameters)
    {
        Microsoft.Office.Interop.Excel.Application? excelApp = null;
        Workbook? workbook = null;

        try
        {
            excelApp = new ApplicationClass();
            // Turning alerts off stops Excel from showing dialogs that would block this
            // non-interactive run.
            excelApp.DisplayAlerts = false;
            workbook = excelApp.Workbooks.Open(filePath);

            // COM sheet indexes are 1-based, so this is the first sheet. The as-cast gives null
            // when that sheet is not a Worksheet, for example a chart sheet.
            var worksheet = workbook.Sheets[1] as Microsoft.Office.Interop.Excel.Worksheet;
            if (worksheet == null)
            {
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }

            // 获取页面设置边距
            var pageSetup = worksheet.PageSetup;
            //获取excel图片缩放大小
            var zoom = pageSetup.Zoom;
            // Zoom and the margins are only logged here and do not change the capture.
            NLogHelper.LogDebug($"缩放比例{zoom}");
            NLogHelper.LogInfo($"PageSetup边距(单位: point) Left:{pageSetup.LeftMargin}, Right:{pageSetup.RightMargin}, " +
                             $"Top:{pageSetup.TopMargin}, Bottom:{pageSetup.BottomMargin}, " +
                             $"Header:{pageSetup.HeaderMargin}, Footer:{pageSetup.FooterMargin}");

            if (!conversionParameters.IsScroll)
            {
                return GetStaticExcelImagesByRows(worksheet, outputPath, outputImages, conversionParameters);
            }
            else
            {
                return GetScrollExcelImagesByRows(worksheet, outputPath, outputImages, conversionParameters);
            }
        }
        catch (COMException e)
        {
            NLogHelper.LogError("GetImagesByOfficeInterop COMException", e);
            // Only this one HRESULT is mapped to OfflineAndWpsNotInstalled. Every other COM
            // failure becomes OtherError.
            if (e.ErrorCode == -2147221164)
            {
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }

            return OfficeHelperResultCode.OtherError;
        }
        catch (Exception e)
        {
            NLogHelper.LogError("GetImagesByOfficeInterop Exception", e);
            return OfficeHelperResultCode.OtherError;
        }
        finally
        {
            if (workbook != null)
            {
                // Missing.Value for all three Close arguments leaves Excel's defaults in place,
                // and because DisplayAlerts is off no save prompt appears.
                object saveChanges = System.Reflection.Missing.Value;
                workbook.Close(saveChanges, saveChanges, saveChanges);
                Marshal.ReleaseComObject(workbook);
            }

            // Quitting after the workbook is released lets the Excel process exit even when
            // capture failed partway through.
            if (excelApp != null)
            {
                excelApp.Quit();
                Marshal.ReleaseComObject(excelApp);
            }
        }
    }

    /// <summary>
    /// Returns the range from A1 to the last row and column holding a value (or, failing that, a
    /// formula), searched only inside a box capped at 600 rows by 50 columns. It falls back to
    /// worksheet.UsedRange when nothing is found or an exception is raised.
    /// </summary>
    private static Microsoft.Office.Interop.Excel.Range GetUseRange(Microsoft.Office.Interop.Excel.Worksheet worksheet)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // 首先尝试找到实际使用范围
            int actualLastRow = 1;
            int actualLastColumn = 1;

            var usedRange = worksheet.UsedRange;
            // Converts UsedRange into absolute bounds. For example, UsedRange B3:D700 gives
            // maxRows = 3 + 698 - 1 = 700 and maxColumns = 2 + 3 - 1 = 4, so the search box
            // becomes A1:D600.
            var maxRows = usedRange.Row + usedRange.Rows.Count - 1;
            var maxColumns = usedRange.Column + usedRange.Columns.Count - 1;
            // The search box is anchored at A1 and extends to UsedRange's last row and column,
            // then capped.
            var lastRow = Math.Min(600, maxRows); // 限制最大600行
            var lastColumn = Math.Min(50, maxColumns); // 限制最大50列

            NLogHelper.LogInfo($"GetUseRange - UsedRange: {maxRows}行×{maxColumns}列, 搜索范围: {lastRow}行×{lastColumn}列");

            // 从A1开始搜索最后一行
            Microsoft.Office.Interop.Excel.Range searchRange =
                worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[lastRow, lastColumn]];
            // Find with "*", by rows and xlPrevious, wraps from the start of the box to its end,
            // so the first match is the bottom-most non-empty row.
            Microsoft.Office.Interop.Excel.Range lastRowCell = searchRange.Find("*",
                Type.Missing, XlFindLookIn.xlValues, Type.Missing,
                XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious,
                Type.Missing, Type.Missing, Type.Missing);

            if (lastRowCell != null)
            {
                actualLastRow = lastRowCell.Row;
                NLogHelper.LogInfo($"GetUseRange - 值的最后行: {lastRowCell.Row}");
            }
            else
            {
                // 如果没找到值，尝试找公式
                Microsoft.Office.Interop.Excel.Range lastFormulaCell = searchRange.Find("*",
                    Type.Missing, XlFindLookIn.xlFormulas, Type.Missing,
                    XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious,
                    Type.Missing, Type.Missing, Type.Missing);

                // Only runs when no value was found. The formula search can then still locate
                // cells whose formulas display nothing.
                if (lastFormulaCell != null)
                {
                    actualLastRow = lastFormulaCell.Row;
                    NLogHelper.LogInfo($"GetUseRange - 公式的最后行: {lastFormulaCell.Row}");
                }
            }

            // 搜索最后一列
            Microsoft.Office.Interop.Excel.Range lastColCell = searchRange.Find("*",
                Type.Missing, XlFindLookIn.xlValues, Type.Missing,
                XlSearchOrder.xlByColumns, XlSearchDirection.xlPrevious,
                Type.Missing, Type.Missing, Type.Missing);

            // The same backwards search ordered by columns yields the right-most non-empty column
            // independently of the row search.
            if (lastColCell != null)
            {
                actualLastColumn = lastColCell.Column;
                NLogHelper.LogInfo($"GetUseRange - 值的最后列: {lastColCell.Column}");
            }
            else
            {
                // 如果没找到值，尝试找公式
                Microsoft.Office.Interop.Excel.Range lastFormulaColCell = searchRange.Find("*",
                    Type.Missing, XlFindLookIn.xlFormulas, Type.Missing,
                    XlSearchOrder.xlByColumns, XlSearchDirection.xlPrevious,
                    Type.Missing, Type.Missing, Type.Missing);

                if (lastFormulaColCell != null)
                {
                    actualLastColumn = lastFormulaColCell.Column;
                    NLogHelper.LogInfo($"GetUseRange - 公式的最后列: {lastFormulaColCell.Column}");
                }
            }

            // 如果没有找到任何内容，返回默认范围
            if (actualLastRow == 1 && actualLastColumn == 1)
            {
                // Both values are still 1 when nothing was found, and also when only A1 has
                // content. Either way the unrestricted UsedRange is returned, without the 600/50
                // cap.
                sw.Stop();
                NLogHelper.LogInfo($"GetUseRange - 未找到任何内容，使用默认 UsedRange, 耗时: {sw.ElapsedMilliseconds}ms");
                return worksheet.UsedRange;
            }

            // The result always starts at A1, so its Rows.Count equals the absolute last row, and
            // callers rely on this when they number batches from row 1.
            Microsoft.Office.Interop.Excel.Range customRange =
                worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[actualLastRow, actualLastColumn]];
            sw.Stop();
            NLogHelper.LogInfo($"GetUseRange - 最终范围: 行 1-{actualLastRow}, 列 1-{actualLastColumn}, 耗时: {sw.ElapsedMilliseconds}ms");
            return customRange;
        }
        catch (Exception ex)
        {
            sw.Stop();
            NLogHelper.LogError($"GetUseRange 异常，使用默认 UsedRange, 耗时: {sw.ElapsedMilliseconds}ms", ex);
            return worksheet.UsedRange;
        }
    }

    /// <summary>
    /// 滚动截取Excel图片
    /// 先输出首页图片，后续再以 50 行为分页进行截图并合并切割
    /// </summary>
    private static OfficeHelperResultCode GetScrollExcelImagesByRows(Microsoft.Office.Interop.Excel.Worksheet worksheet,
        string outputPath, List<string> outputImages, ExcelConversionParameters conversionParameters)
    {
        // 获取实际使用范围（基于实际内容）
        var usedRange = GetUseRange(worksheet);
        // FixedRows counts only when IsFixedRows is set. These top rows are captured separately as
        // Head.png and left out of the scrolling batches.
        var headRows = conversionParameters.IsFixedRows ? conversionParameters.FixedRows : 0;
        // 行数硬编码限制：最多处理600行
        var totalRows = Math.Min(usedRange.Rows.Count, 600);
        // Rows are capped at 600 here because the UsedRange fallback of GetUseRange can exceed the
        // cap, while columns are taken as returned.
        var totalColumns = usedRange.Columns.Count;

        if (usedRange.Rows.Count > 600)
        {
            NLogHelper.LogInfo($"警告: 表格总行数({usedRange.Rows.Count})超过最大限制({600})，仅处理前{600}行");
        }

        NLogHelper.LogInfo($"开始分页截取Excel - 总行数:{totalRows}, 总列数:{totalColumns}, 固定行数:{headRows}, 每次截取行数:{50}, 图片高度限制:{8000}px");

        try
        {
            // 创建临时文件夹存储所有分页图片
            int headHeight = 0;
            // Batch images go to a subfolder of outputPath, and each run overwrites batch_N.png of
            // the same index.
            var tempFolder = Path.Combine(outputPath, "temp_pages");
            Directory.CreateDirectory(tempFolder);

            // 先截取固定首页（固定行）
            if (headRows > 0)
            {
                var headRange = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[headRows, totalColumns]];
                if (headRange != null)
                {
                    // CopyPicture places the range on the clipboard, and the helper below reads it
                    // back. Each copy replaces the last one, so the save must follow the copy
                    // directly.
                    headRange.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture);
                    var headImagePath = Path.Combine(outputPath, "Head.png");
                    // Passing 0 as the height leaves the vertical size to the helper. headHeight
                    // receives the resulting pixel height and is later subtracted from the page
                    // height.
                    if (IOfficeHelper.CompressClipboardImage(headImagePath, conversionParameters.Width, 0, out headHeight))
                    {
                        outputImages.Add(headImagePath);
                        if (headHeight > 8000)
                        {
                            NLogHelper.LogInfo($"警告: Head.png 高度({headHeight}px)超过安全限制({8000}px)，可能导致显示异常");
                        }
                        NLogHelper.LogInfo($"Head.png 生成成功，行范围: 1-{headRows}（共{headRows}行），列范围: 1-{totalColumns}，高度: {headHeight}px");
                    }
                    else
                    {
                        NLogHelper.LogError("Head.png 生成失败（可能是固定行数太多导致图片高度超限）");
                        return OfficeHelperResultCode.OtherError;
                    }
                }
            }

            // 第二步：按每50行分批截图并保存为临时图片
            // 使用行数硬编码限制：每次截取50行
            var tempPageImages = new List<string>();
            // Batches start right after the head rows. For example, headRows 2 and totalRows 120
            // give the batches 3-52, 53-102 and 103-120.
            var currentRow = headRows + 1; // 从第headRows+1行开始
            var pageIndex = 0;

            while (currentRow <= totalRows)
            {
                // 计算本次截取的行范围（每50行一组）
                int endRow = Math.Min(currentRow + 50 - 1, totalRows);
                
                NLogHelper.LogInfo($"截取批次 {pageIndex}，行范围: {currentRow}-{endRow}（共{endRow - currentRow + 1}行），列范围: 1-{totalColumns}");

                var pageRange = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[endRow, totalColumns]];

                if (pageRange != null)
                {
                    // Each batch is copied with screen appearance, so what is captured is the
                    // sheet as displayed rather than as printed.
                    pageRange.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture);
                    
                    // 保存临时图片（固定使用PNG格式）
                    var tempImagePath = Path.Combine(tempFolder, $"batch_{pageIndex}.png");
                    
                    if (IOfficeHelper.CompressClipboardImage(tempImagePath, conversionParameters.Width, 0, out int currentPageHeight))
                    {
                        // The saved file is reopened, and its real pixel height replaces the value
                        // returned by the helper, both for the log and for the 8000 px check.
                        using (var bmp = new Bitmap(tempImagePath))
                        {
                            currentPageHeight = bmp.Height;
                            tempPageImages.Add(tempImagePath);
                            
                            // Heights over 8000 px are only logged, and the batch is still kept.
                            if (currentPageHeight > 8000)
                            {
                                NLogHelper.LogInfo($"警告: 批次 {pageIndex} 图片高度({currentPageHeight}px)超过安全限制({8000}px)，可能导致显示不完整");
                            }
                            
                            NLogHelper.LogInfo($"批次 {pageIndex} 临时图片生成成功，高度: {currentPageHeight}px");
                        }
                    }
                    else
                    {
                        NLogHelper.LogError($"批次 {pageIndex} 临时图片生成失败（可能是图片高度超限或剪贴板限制）");
                        return OfficeHelperResultCode.OtherError;
                    }
                }

                // 移动到下一个批次（下一批从 endRow + 1 开始）
                currentRow = endRow + 1;
                // pageIndex numbers the temporary files, so batch names stay unique within one
                // run.
                pageIndex++;
            }

            // 第三步：计算分页目标高度
            var targetHeight = conversionParameters.Height - headHeight;
            // Pages after the head are shortened by the head image's height. For example, Height
            // 1080 with a head of 120 px gives pages of 960 px. Without head rows headHeight stays
            // 0 and the full Height is used.
            NLogHelper.LogInfo($"分页目标高度: {targetHeight}px (原始高度: {conversionParameters.Height}px - Head高度: {headHeight}px)");

            // 第四步：合并所有分页图片并切割
            var mergeResult = MergeAndSplitImages(tempPageImages, outputPath, outputImages,
                conversionParameters.Width, targetHeight, tempFolder);

            return mergeResult;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("GetScrollExcelImagesByRows 异常", ex);
            return OfficeHelperResultCode.OtherError;
        }
    }

    /// <summary>
    /// 静止截取Excel图片：整表（已由<see cref="GetUseRange"/>取实际使用区域，含上限600行/50列）按行分批截图
    /// 分批落盘 → 合并 MergedRaw → 按 Width/Height 压缩输出
    /// 不拼接 Head.png（仅单张 Static.png）
    /// </summary>
    private static OfficeHelperResultCode GetStaticExcelImagesByRows(Microsoft.Office.Interop.Excel.Worksheet worksheet,
        string outputPath, List<string> outputImages, ExcelConversionParameters conversionParameters)
    {
        // Static mode ignores the fixed-row settings and captures from row 1 down to at most row
        // 600.
        var usedRange = GetUseRange(worksheet);
        var totalRows = Math.Min(usedRange.Rows.Count, 600);
        var totalColumns = usedRange.Columns.Count;

        if (usedRange.Rows.Count > 600)
        {
            NLogHelper.LogInfo($"警告: 表格总行数({usedRange.Rows.Count})超过最大限制({600})，仅处理前{600}行");
        }

        NLogHelper.LogInfo(
            $"开始静止分页截取Excel - 总行数:{totalRows}, 总列数:{totalColumns}, 每次截取行数:{50}, 图片高度限制:{8000}px");

        try
        {
            var tempFolder = Path.Combine(outputPath, "temp_pages");
            Directory.CreateDirectory(tempFolder);

            var tempPageImages = new List<string>();
            var currentRow = 1;
            var pageIndex = 0;

            while (currentRow <= totalRows)
            {
                // Same batching as scroll mode but starting at row 1. For example, 130 rows give
                // the batches 1-50, 51-100 and 101-130.
                var endRow = Math.Min(currentRow + 50 - 1, totalRows);
                NLogHelper.LogInfo(
                    $"[静止] 截取批次 {pageIndex}，行范围: {currentRow}-{endRow}（共{endRow - currentRow + 1}行），列范围: 1-{totalColumns}");

                var pageRange = worksheet.Range[worksheet.Cells[currentRow, 1], worksheet.Cells[endRow, totalColumns]];
                if (pageRange != null)
                {
                    pageRange.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture);
                    var tempImagePath = Path.Combine(tempFolder, $"batch_{pageIndex}.png");
                    // The batch is saved at its original pixel size, and scaling happens only
                    // once, after merging.
                    if (!IOfficeHelper.SaveClipboardImageOriginalPng(tempImagePath))
                    {
                        NLogHelper.LogError($"[静止] 批次 {pageIndex} 临时图片保存失败（剪贴板无图像或保存失败）");
                        return OfficeHelperResultCode.OtherError;
                    }

                    try
                    {
                        // Opening the bitmap both checks that the file is a readable image and
                        // supplies its size for the log. The using releases the file before
                        // merging reopens it.
                        using var bmp = new Bitmap(tempImagePath);
                        tempPageImages.Add(tempImagePath);
                        if (bmp.Height > 8000)
                        {
                            NLogHelper.LogInfo(
                                $"警告: [静止] 批次 {pageIndex} 图片高度({bmp.Height}px)超过安全限制({8000}px)，可能导致显示不完整");
                        }

                        NLogHelper.LogInfo(
                            $"[静止] 批次 {pageIndex} 临时图片生成成功（原始尺寸），尺寸: {bmp.Width}x{bmp.Height}");
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError($"[静止] 批次 {pageIndex} 临时图片读取失败", ex);
                        return OfficeHelperResultCode.OtherError;
                    }
                }

                currentRow = endRow + 1;
                pageIndex++;
            }

            // A sheet that yields no rows leaves the list empty, and this is treated as a failure
            // instead of producing a blank image.
            if (tempPageImages.Count == 0)
            {
                NLogHelper.LogError("[静止] 分页截取失败：未生成任何批次图片");
                return OfficeHelperResultCode.OtherError;
            }

            var mergedRawPath = Path.Combine(tempFolder, "MergedRaw.png");
            if (!MergePngImagesVertically(tempPageImages, mergedRawPath, out var mergedRawWidth,
                    out var mergedRawHeight))
            {
                NLogHelper.LogError("[静止] 合并分页原图失败");
                return OfficeHelperResultCode.OtherError;
            }

            NLogHelper.LogInfo($"[静止] MergedRaw 合并完成，尺寸: {mergedRawWidth}x{mergedRawHeight}");

            var staticPath = Path.Combine(outputPath, STATIC);
            // The merged raw image is scaled to the configured Width and Height. scaledH reports
            // the resulting height, which is only logged.
            if (!IOfficeHelper.CompressImageFile(mergedRawPath, staticPath, conversionParameters.Width,
                    conversionParameters.Height, out var scaledH))
            {
                NLogHelper.LogError("[静止] 合并图压缩失败");
                return OfficeHelperResultCode.OtherError;
            }

            outputImages.Add(staticPath);
            NLogHelper.LogInfo($"[静止] 生成 {staticPath}，尺寸约: {conversionParameters.Width}x{scaledH}");

            // Success is returned only after Static.png has been added, so outputImages holds
            // exactly one path in this mode.
            return OfficeHelperResultCode.Success;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("GetStaticExcelImagesByRows 异常", ex);
            return OfficeHelperResultCode.OtherError;
        }
    }

    /// <summary>
    /// 合并所有临时分页图片并按指定高度切割
    /// </summary>
    private static OfficeHelperResultCode MergeAndSplitImages(List<string> sourceImages,
        string outputPath, List<string> outputImages, int targetWidth, int targetHeight, string tempFolder)
    {
        // Delegates to the shared stream-based merge and split, with a transparent background and
        // the "Excel" label. Its result code is returned unchanged.
        return IOfficeHelper.MergeAndSplitImagesByStream(sourceImages, outputPath, outputImages, 
            targetWidth, targetHeight, Color.Transparent, true, "Excel");
    }

    /// <summary>
    /// 将多张 PNG 按<strong>垂直</strong>拼接为一张（自上而下）。<br/>
    /// - 宽度：取各张宽度的<strong>最大值</strong>作为目标宽，画布以白底填充。<br/>
    /// - 上一批末行与下一批首行<strong>重叠同一行表格线</strong>：从第二张起与上一张重叠 1px。<br/>
    /// </summary>
    private static bool MergePngImagesVertically(IReadOnlyList<string> imagePaths, string outputPath, out int outWidth,
        out int outHeight)
    {
        // The out values are set first, so they read 0 whenever the method returns false.
        outWidth = 0;
        outHeight = 0;
        // An empty list is refused before any bitmap is created.
        if (imagePaths.Count == 0) return false;

        var maxW = 0;
        var totalH = 0;
        // Size is used as a pair: Width holds the number of top rows to skip in the source and
        // Height holds the rows to draw.
        var placements = new List<Size>(imagePaths.Count); // 每张：被复制的逻辑上边界、应取高度

        // 第一趟：求宽度与逻辑高度，考虑重叠
        for (var i = 0; i < imagePaths.Count; i++)
        {
            using var bmp = new Bitmap(imagePaths[i]);
            maxW = Math.Max(maxW, bmp.Width);
            var skipTop = 0;
            var h = bmp.Height;
            // totalH is still 0 at i > 0 only when all earlier images added no height, so this
            // trim of the first row normally does not apply.
            if (i > 0 && totalH == 0 && h > 1)
            {
                skipTop = 1;
                h -= 1;
            }

            totalH += h;
            //第一张不用被减1，第二张才开始减
            if (i > 0 && h > 0)
            {
                // Each image after the first takes away one pixel because it overlaps the previous
                // image's last row. For example, heights 100 and 80 give totalH = 100 + 80 - 1 =
                // 179.
                totalH -= 1;
            }

            placements.Add(new Size(skipTop, h));
        }

        try
        {
            // The canvas is as wide as the widest batch, so narrower batches leave the white fill
            // visible on the right.
            using var target = new Bitmap(maxW, totalH);
            using var gSrc = Graphics.FromImage(target);
            //创建一个画布
            gSrc.Clear(Color.White);
            gSrc.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gSrc.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            //我们将图像的内容绘制到目标（空白位图）中
            var overlap = 0;
            for (var i = 0; i < imagePaths.Count; i++)
            {
                using var part = new Bitmap(imagePaths[i]);
                // overlap serves as the running y position on the canvas, starting at 0.
                var skipFromSource = placements[i].Width;
                var drawH = placements[i].Height;
                if (drawH <= 0)
                    continue;

                // From the second image on, drawing starts one pixel higher. In the 100 + 80
                // example the second image is drawn at y 99 through 178, so its first row covers
                // the previous image's last row.
                if (i > 0 && overlap > 0)
                {
                    overlap -= 1;
                }
                else if (i > 0 && overlap == 0 && drawH > 1)
                {
                    // This branch applies only when nothing has been drawn yet at i > 0. It then
                    // drops the source's top row instead of overlapping.
                    skipFromSource += 1;
                    drawH -= 1;
                }
                //复制块绘制到位图的当前行（y 为 overlap）
                gSrc.DrawImage(part,
                    new Rectangle(0, overlap, part.Width, drawH),
                    new Rectangle(0, skipFromSource, part.Width, drawH),
                    GraphicsUnit.Pixel);
                // Advancing by the drawn height keeps the final position equal to totalH, so the
                // canvas is filled exactly.
                overlap += drawH;
            }

            target.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            // The outputs are set only after the PNG has been saved, so a failed save leaves them
            // at 0.
            outWidth = maxW;
            outHeight = totalH;
            return true;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("MergePngImagesVertically 失败", ex);
            return false;
        }
    }

    public bool ParameterVerification(string filePath, string outputPath,
        IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
    {
        // Delegates to the common checks shared by the office helpers. The result code is passed
        // back to the caller, which returns it when verification fails.
        return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters,
            out officeHelperResultCode);
    }
}
