/*
 * Turns the document behind an Office widget (Word, Excel, PPT or PDF) into an ordered list of
 * image files on a background task, and reuses earlier output found in folders under
 * CommonFolderHelper.OfficeImagesFolder. OfficeToImageGroup resolves the widget's OfficeData and
 * marks it as in progress. It then starts the converter for its type; each converter runs its Sync
 * method through TaskAsyncHelper and reports back through one callback, which writes the paths
 * into OfficeData on the UI dispatcher. Word and PPT try one helper and fall back to a second. PDF
 * runs are tracked per widget UUID in a shared dictionary of cancellation sources, so a newer
 * request cancels an older one and the older result is dropped. GetCacheOfficeResult is the shared
 * reader that decides whether an existing output folder can be reused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Base.Utils.Helper.Office.Excel;
using Brireria.Base.Utils.Helper.Office.PPT;
using Brireria.Base.Utils.Helper.Office.Word;
using Brireria.Base.Utils.Helper.Office.Pdf;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Office;
using Config;
namespace Brireria.UI.Program.Helper
{
    public static class OfficeToImageGroupHelper
    {
        /// <summary>
        /// Holds at most one cancellation source per widget UUID, for the PDF run currently allowed
        /// to report. Entries are added in the PDF branch of OfficeToImageGroup and removed by
        /// CancelPdfConversion or CompletePdfConversion.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, CancellationTokenSource> PdfConversionTokens =
            new ConcurrentDictionary<Guid, CancellationTokenSource>();

        /// <summary>
        /// 取消同一个Office小部件上可能存在的PDF转换任务。
        /// </summary>
        public static void CancelPdfConversion(Guid widgetUuid)
        {
            // The entry is removed before cancelling. When the cancelled run later completes,
            // CompletePdfConversion finds neither its own token nor a newer one, so its result,
            // usually ConversionCanceled, still reaches the callback.
            if (PdfConversionTokens.TryRemove(widgetUuid, out var cancellationTokenSource))
            {
                CancelAndDisposePdfToken(cancellationTokenSource);
            }
        }

        /// <summary>
        /// Cancel and Dispose are guarded separately, because the same source can also be disposed
        /// by CompletePdfConversion or by the AddOrUpdate replacement path. An
        /// ObjectDisposedException from the first step must not stop the second.
        /// </summary>
        private static void CancelAndDisposePdfToken(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                cancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// If the metadata cannot be resolved to OfficeData, this returns without calling
        /// completeCallback. The caller is then never notified.
        /// </summary>
        public static void OfficeToImageGroup(WidgetData widgetData, Action<OfficeHelperResultCode> completeCallback)
        {
            OfficeData officeData = null;
            // Metadata may already hold an OfficeData instance; otherwise its string form is
            // deserialized. Every flag and path set below is written to whichever object this step
            // resolves.
            if (widgetData.Metadata is OfficeData existingOfficeData)
            {
                officeData = existingOfficeData;
            }
            else
            {
                officeData =
                    iJsonConvert.DeserializeObject<OfficeData>(widgetData.Metadata.ToString());
            }

            if (officeData == null)
            {
                return;
            }

            // The flag is raised and a real-time check published before the background work
            // starts, so the UI can show the in-progress state. resultCallback clears the flag
            // again on both success and failure.
            officeData.IsOfficeAnalysisInProgress = true;
            RequestProgramRealTimeCheck();

            // Runs when a converter's background task finishes and marshals every state change
            // onto the UI dispatcher. The flag is cleared before completeCallback runs, so the
            // callback sees the finished state.
            Action<OfficeConvertImageGroupResult> resultCallback = (result) =>
            {
                if (result.Code == OfficeHelperResultCode.Success)
                {
                    UiDispatcherProvider.Invoke(() =>
                    {
                        // 检查转换后是否存在头部图片 添加至data
                        if (officeData.OfficeType == OfficeDataType.Excel)
                        {
                            officeData.HeadImagePath = result.Header;
                        }

                        officeData.ImagePaths = result.ImagePaths;
                        officeData.IsOfficeAnalysisInProgress = false;
                        completeCallback(OfficeHelperResultCode.Success);
                        RequestProgramRealTimeCheck();
                    });
                }
                else
                {
                    // On failure ImagePaths and HeadImagePath keep their previous values; only the
                    // flag is cleared and the code is passed on.
                    UiDispatcherProvider.Invoke(() =>
                    {
                        officeData.IsOfficeAnalysisInProgress = false;
                        completeCallback(result.Code);
                        RequestProgramRealTimeCheck();
                    });
                }
            };

            switch (officeData.OfficeType)
            {
                case OfficeDataType.Word:
                    // The layout sizes are cast to int, which drops any fraction: a widthNum of
                    // 3.7 becomes 3. Because the size is part of the cache folder name, it also
                    // decides which cached output is reused.
                    WordToImageGroup(widgetData, (int)widgetData.Layout.widthNum, (int)widgetData.Layout.heightNum,
                        officeData.IsAuto,
                        officeData.HasMargin, resultCallback);
                    break;
                case OfficeDataType.Excel:
                    ExcelToImageGroup(widgetData, (int)widgetData.Layout.widthNum, (int)widgetData.Layout.heightNum,
                        officeData.Type == SwitchingType.ListRegion, officeData.FixedRows, resultCallback);
                    break;
                case OfficeDataType.PPT:
                    PptToImageGroup(widgetData, resultCallback);
                    break;
                case OfficeDataType.PDF:
                    // Each PDF request gets its own source. If one is already stored for this
                    // widget, the update delegate cancels and disposes it and stores the new one,
                    // so only the latest request per widget keeps running.
                    var ownedToken = new CancellationTokenSource();
                    PdfConversionTokens.AddOrUpdate(
                        widgetData.Uuid,
                        ownedToken,
                        (_, previousToken) =>
                        {
                            CancelAndDisposePdfToken(previousToken);
                            return ownedToken;
                        });

                    PdfToImageGroup(widgetData, (int)widgetData.Layout.widthNum, (int)widgetData.Layout.heightNum,
                        ownedToken.Token, result => CompletePdfConversion(widgetData.Uuid, ownedToken, result, resultCallback));
                    break;
            }
        }

        private static void ExcelToImageGroup(WidgetData widgetData, int width, int height, bool isScroll,
            int fixedRows, Action<OfficeConvertImageGroupResult> convertCallback)
        {
            ExcelConversionParameters paramsObj = new ExcelConversionParameters(width, height, isScroll, fixedRows);
            TaskAsyncHelper.RunWithParam(
                (ExcelConversionParameters param) => param != null
                    ? ExcelToImageGroupSync(widgetData, param)
                    : new OfficeConvertImageGroupResult(OfficeHelperResultCode.GeneralConvertError, new List<string>(),
                        ""), paramsObj, (result) => { convertCallback?.Invoke(result); });
        }

        private static OfficeConvertImageGroupResult ExcelToImageGroupSync(WidgetData widgetData,
            ExcelConversionParameters conversionParameters)
        {
            // The cache key joins the file name, size, scroll flag, fixed rows and DPI. For
            // example "report.xlsx", 4x3, scrolling, 2 fixed rows at 96 DPI gives
            // "report.xlsx-4-3-True-2-96", so changing any of these uses a different folder. The
            // key is built from DataSource, while conversion reads OriginalDataSource.
            string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}-{conversionParameters.Width}-{conversionParameters.Height}-{conversionParameters.IsScroll}-{conversionParameters.FixedRows}-{ScreenDpiHelper.GetDpi()}";
            NLogHelper.LogDebug(
                $"conversionParameters  Width:{conversionParameters.Width} Height:{conversionParameters.Height}");
            NLogHelper.LogDebug("cacheFolder:" + cacheFolder);

            // 获取输出目录
            string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder,
                  cacheFolder);
            try
            {
                IOfficeHelper helper = new ExcelHelperByOfficeInterop();
                List<string> outputImages;
                OfficeHelperResultCode convertResultCode = OfficeHelperResultCode.Success;
                // On a cache hit no conversion runs and the code stays Success.
                if (!GetCacheOfficeResult(outPath, out outputImages))
                {
                    // 执行转换
                    convertResultCode = helper.GetImages(widgetData.OriginalDataSource, outPath, ref outputImages,
                        conversionParameters);
                }
                // 检查是否包含头部图片
                string headerPath = "";
                // A header is looked for only when rows are fixed. The first Head*.png is taken
                // out of the page list; with cached files sorted as [1.png, 2.png, Head.png], the
                // pages become [1.png, 2.png] and the header becomes Head.png.
                if (conversionParameters.FixedRows > 0)
                {

                    // 查找以 "Head" 开头的图片文件(不区分大小写)
                    int headIndex = outputImages.FindIndex(x =>
                    {
                        string fileName = Path.GetFileName(x);
                        return fileName.StartsWith("Head", StringComparison.OrdinalIgnoreCase)
                               && fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                    });

                    if (headIndex >= 0)
                    {
                        headerPath = outputImages[headIndex];
                        outputImages.RemoveAt(headIndex); // 从返回列表中移除头部
                    }
                }
                // The helper's code is returned as it is, even when it is not Success, together
                // with whatever image list it left.
                return new OfficeConvertImageGroupResult(convertResultCode, outputImages,
                    headerPath);
            }
            catch (Exception e)
            {
                NLogHelper.LogError("ExcelToImageGroup error", e);
                // Any exception from the Excel path is reported as NoSupportWord with an empty
                // list.
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.NoSupportWord, new List<string>(), "");
            }
        }

        private static void WordToImageGroup(WidgetData widgetData, int width, int height, bool isAutomaticTypesetting,
            bool isHasMargin, Action<OfficeConvertImageGroupResult> convertCallback)
        {
            WordConversionParameters paramsObj =
                new WordConversionParameters(width, height, isAutomaticTypesetting, isHasMargin);
            TaskAsyncHelper.RunWithParam(
                (WordConversionParameters param) => param != null
                    ? WordToImageGroupSync(widgetData, param)
                    : new OfficeConvertImageGroupResult(OfficeHelperResultCode.GeneralConvertError, new List<string>(),
                        ""), paramsObj, (result) => { convertCallback?.Invoke(result); });
        }

        /// <summary>
        /// This is a two-stage conversion. WordHelperByWps is tried first, and only a Success
        /// result returns early. A failure code or an exception falls through to
        /// WordHelperByOfficeInterop, which uses the same folder name. Its cache check therefore
        /// sees any png/jpg files the first stage left there.
        /// </summary>
        private static OfficeConvertImageGroupResult WordToImageGroupSync(WidgetData widgetData,
            WordConversionParameters conversionParameters)
        {
            try
            {
                IOfficeHelper helper = new WordHelperByWps();
                // The Word key has no DPI, unlike the Excel and PDF keys. A 4x3 automatic layout
                // without margins gives "doc.docx-4-3-True-False".
                string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}-{conversionParameters.Width}-{conversionParameters.Height}-{conversionParameters.IsAutomaticTypesetting}-{conversionParameters.IsHasMargin}";
                // 获取输出目录
                string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder,
                    cacheFolder);
                List<string> outputImages;
                OfficeHelperResultCode convertResultCode = OfficeHelperResultCode.Success;
                if (!GetCacheOfficeResult(outPath, out outputImages))
                {
                    convertResultCode = helper.GetImages(widgetData.OriginalDataSource, outPath, ref outputImages,
                        conversionParameters);
                }

                if (convertResultCode == OfficeHelperResultCode.Success)
                {
                    return new OfficeConvertImageGroupResult(convertResultCode, outputImages, "");
                }
            }
            catch (Exception e)
            {
                NLogHelper.LogError("Wps WordToImageGroup error", e);
            }

            try
            {
                IOfficeHelper helper = new WordHelperByOfficeInterop();
                string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}-{conversionParameters.Width}-{conversionParameters.Height}-{conversionParameters.IsAutomaticTypesetting}-{conversionParameters.IsHasMargin}";
                // 获取输出目录
                string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder,
                    cacheFolder);
                List<string> outputImages;
                OfficeHelperResultCode convertResultCode = OfficeHelperResultCode.Success;
                if (!GetCacheOfficeResult(outPath, out outputImages))
                {
                    convertResultCode = helper.GetImages(widgetData.OriginalDataSource, outPath, ref outputImages,
                        conversionParameters);
                }

                // The second stage's code is returned as it is, whether or not it is Success.
                return new OfficeConvertImageGroupResult(convertResultCode, outputImages, "");
            }
            catch (Exception e)
            {
                NLogHelper.LogError("WordToImageGroup error", e);
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.NoSupportWord, new List<string>(), "");
            }
        }

        private static void PptToImageGroup(WidgetData widgetData, Action<OfficeConvertImageGroupResult> convertCallback)
        {
            TaskAsyncHelper.Run(() => PptToImageGroupSync(widgetData),
                (result) => { convertCallback?.Invoke(result); });
        }

        /// <summary>
        /// The PPT key is only the file name, so layout and DPI do not affect reuse. If DataSource
        /// is null the name becomes empty and outPath is OfficeImagesFolder itself.
        /// </summary>
        private static OfficeConvertImageGroupResult PptToImageGroupSync(WidgetData widgetData)
        {
            try
            {
                IOfficeHelper helper =new PptHelperByWps();
                string cacheFolder = Path.GetFileName(widgetData.DataSource) ?? "";
                 // 获取输出目录
                string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder,
                    cacheFolder);
                List<string> outputImages;
                OfficeHelperResultCode convertResultCode = OfficeHelperResultCode.Success;
                if (!GetCacheOfficeResult(outPath, out outputImages))
                {
                    convertResultCode = helper.GetImages(widgetData.OriginalDataSource, outPath, ref outputImages,
                        new PptConversionParameters());
                }
                if (convertResultCode == OfficeHelperResultCode.Success)
                {
                    return new OfficeConvertImageGroupResult(convertResultCode, outputImages, "");
                }
            }
            catch (Exception e)
            {
                NLogHelper.LogError("Wps PptToImageGroup error", e);
            }

            
            {
                try
                {
                    // The fallback stage calls GetImages directly without checking the cache and
                    // starts with a null list that the helper fills by reference.
                    IOfficeHelper helper = new PptHelperByOfficeInterop();
                    string cacheFolder = Path.GetFileName(widgetData.DataSource) ?? "";
                    // 获取输出目录
                    string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder,
                        cacheFolder);
                    List<string> outputImages = null;
                    OfficeHelperResultCode convertResultCode = helper.GetImages(widgetData.OriginalDataSource, outPath,
                        ref outputImages, new PptConversionParameters());
                    return new OfficeConvertImageGroupResult(convertResultCode, outputImages, "");
                }
                catch (Exception e)
                {
                    NLogHelper.LogError("Office PptToImageGroup error", e);
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.NoSupportWord,
                        new List<string>(), "");
                }
            }
        }

        /// <summary>
        /// The key/value overload of TryRemove removes the entry only if it still holds this run's
        /// own source. If another source is stored under the UUID, a newer request has replaced
        /// this run, so its result is dropped and cannot overwrite newer paths. If nothing is
        /// stored, the run was cancelled through CancelPdfConversion and the result is still
        /// delivered.
        /// </summary>
        private static void CompletePdfConversion(Guid widgetUuid, CancellationTokenSource ownedToken,
            OfficeConvertImageGroupResult result, Action<OfficeConvertImageGroupResult> resultCallback)
        {
            bool removedByCurrentToken =
                PdfConversionTokens.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(widgetUuid, ownedToken));
            if (!removedByCurrentToken &&
                PdfConversionTokens.TryGetValue(widgetUuid, out var currentToken) &&
                !ReferenceEquals(currentToken, ownedToken))
            {
                return;
            }

            // The source is disposed here only when this run removed it itself. A replaced source
            // was already disposed by the AddOrUpdate delegate.
            if (removedByCurrentToken)
            {
                try
                {
                    ownedToken.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            resultCallback(result);
        }

        private static void PdfToImageGroup(WidgetData widgetData, int width, int height,
            CancellationToken cancellationToken, Action<OfficeConvertImageGroupResult> convertCallback)
        {
            // Zero or negative layout sizes are clamped to 1, so a width of 0 is converted as 1.
            PdfConversionParameters paramsObj = new PdfConversionParameters(Math.Max(1, width), Math.Max(1, height));
            TaskAsyncHelper.RunWithParam(
                (PdfConversionParameters param) => param != null
                    ? PdfToImageGroupSync(widgetData, param, cancellationToken)
                    : new OfficeConvertImageGroupResult(OfficeHelperResultCode.GeneralConvertError,
                        new List<string>(), ""), paramsObj, (result) =>
                {
                    convertCallback?.Invoke(result);
                });
        }

        private static OfficeConvertImageGroupResult PdfToImageGroupSync(WidgetData widgetData,
            PdfConversionParameters conversionParameters, CancellationToken cancellationToken)
        {
            string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}-{conversionParameters.Width}-{conversionParameters.Height}-{ScreenDpiHelper.GetDpi()}";
            string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder, cacheFolder);
            // The ".complete" marker is written only after the finished folder is in place. A
            // folder left by an interrupted run therefore has no marker and is not reused.
            // GetCacheOfficeResult ignores the marker because it keeps only png and jpg files.
            string completePath = Path.Combine(outPath, ".complete");
            // Each run writes to its own sibling folder, "<outPath>.tmp-" plus 32 hex digits, so
            // two runs for the same file never write into the same directory.
            string temporaryPath = $"{outPath}.tmp-{Guid.NewGuid():N}";
            List<string> outputImages = null;

            try
            {
                // Reuse requires both the marker and at least one qualifying image.
                if (File.Exists(completePath) && GetCacheOfficeResult(outPath, out outputImages))
                {
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Success, outputImages, "");
                }

                PdfHelper helper = new PdfHelper();
                OfficeHelperResultCode convertResultCode = helper.GetImages(widgetData.OriginalDataSource,
                    temporaryPath, ref outputImages, conversionParameters, cancellationToken);
                if (convertResultCode == OfficeHelperResultCode.Success)
                {
                    // Cancellation is checked once more before the final folder is touched, so a
                    // cancelled run never replaces outPath. The exception is caught below and
                    // reported as ConversionCanceled.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The old folder is deleted first because Directory.Move needs a destination
                    // that does not exist yet.
                    if (Directory.Exists(outPath))
                    {
                        Directory.Delete(outPath, true);
                    }

                    Directory.Move(temporaryPath, outPath);
                    // The helper returned paths inside the temporary folder, so each one is
                    // re-rooted by file name under outPath after the move.
                    outputImages = outputImages
                        .Select(path => Path.Combine(outPath, Path.GetFileName(path)))
                        .ToList();
                    File.WriteAllText(completePath, string.Empty);
                }

                return new OfficeConvertImageGroupResult(convertResultCode, outputImages, "");
            }
            catch (OperationCanceledException)
            {
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ConversionCanceled, new List<string>(),
                    "");
            }
            catch (Exception e)
            {
                NLogHelper.LogError("PDF转图片失败，文件:" + widgetData.OriginalDataSource, e);
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.GeneralConvertError, new List<string>(),
                    "");
            }
            finally
            {
                // After a successful move the temporary folder no longer exists, so cleanup only
                // happens after failure or cancellation. A failed delete is only logged and does
                // not change the result.
                if (Directory.Exists(temporaryPath))
                {
                    try
                    {
                        Directory.Delete(temporaryPath, true);
                    }
                    catch (Exception cleanupException)
                    {
                        NLogHelper.LogWarn(
                            $"清理PDF转换临时目录失败，目录:{temporaryPath}，异常:{cleanupException.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Always assigns a new list. Returns false when the folder is missing, has no files, or
        /// has no qualifying image, so a caller converts again in all three cases.
        /// </summary>
        internal static bool GetCacheOfficeResult(string outPath, out List<string> outputImages)
        {
            outputImages = new List<string>();
            if (!Directory.Exists(outPath) ||
                Directory.GetFiles(outPath).Length == 0)
            {
                return false;
            }

            // 获取outPath下所有文件
            string[] files = Directory.GetFiles(outPath);

            // 自定义排序：纯数字文件名按数值排序，其他文件按字符串排序
            Array.Sort(files, (x, y) =>
            {
                string nameX = Path.GetFileNameWithoutExtension(x);
                string nameY = Path.GetFileNameWithoutExtension(y);

                // 尝试解析为数字
                bool isXNumeric = int.TryParse(nameX, out int numX);
                bool isYNumeric = int.TryParse(nameY, out int numY);

                // 情况1：两个都是纯数字 → 按数值大小排序
                if (isXNumeric && isYNumeric)
                {
                    return numX.CompareTo(numY);
                }
                // 情况2：x是数字，y不是 → 数字文件排在前面
                else if (isXNumeric && !isYNumeric)
                {
                    return -1;
                }
                // 情况3：y是数字，x不是 → 数字文件排在前面
                else if (!isXNumeric && isYNumeric)
                {
                    return 1;
                }
                // 情况4：都不是数字 → 按字符串排序
                else
                {
                    // Ordinal comparison is case-sensitive, so "B" sorts before "a".
                    return string.Compare(nameX, nameY, StringComparison.Ordinal);
                }
            });

            // 筛选合格文件
            for (int i = 0; i < files.Length; i++)
            {
                // Cropped images and names containing "temp." are skipped. Of the remaining files,
                // only png and jpg are kept, in the sorted order.
                string filePath = files[i];
                string fileName = Path.GetFileName(filePath);

                // 跳过裁剪图和临时文件（不区分大小写）
                if (fileName.EndsWith("_cropped.png", StringComparison.OrdinalIgnoreCase)
                    || fileName.Contains("temp.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                {
                    // 添加到结果列表
                    outputImages.Add(filePath);
                }
            }

            // A folder holding only the marker, cropped or temporary files, or files of other
            // types counts as a cache miss.
            return outputImages.Count > 0;
        }

        /// <summary>
        /// Publishes the real-time check message on the UI dispatcher, with no sender and no
        /// payload.
        /// </summary>
        private static void RequestProgramRealTimeCheck()
        {
            UiDispatcherProvider.Invoke(() =>
            {
                MessageCenter.Instance.Publish(null,
                    new MessageEventArgs("ProgramRealTimeCheckMessage", null));
            });
        }
    }

    /// <summary>
    /// Carries one conversion outcome back to OfficeToImageGroup. Header is an empty string when no
    /// head image exists, and ImagePaths is the list the path built or received.
    /// </summary>
    public class OfficeConvertImageGroupResult
    {
        public List<string> ImagePaths { get; }
        public string Header { get; }
        public OfficeHelperResultCode Code { get; }

        public OfficeConvertImageGroupResult(OfficeHelperResultCode code, List<string> imagePaths,
            string header)
        {
            ImagePaths = imagePaths;
            Header = header;
            Code = code;
        }
    }
}
