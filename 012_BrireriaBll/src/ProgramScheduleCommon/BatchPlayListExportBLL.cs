/*
 * Exports a list of playlists one after another through PlayListExportBLL.ExportPlayList into one
 * export folder derived from selectPath. Progress goes to onProgress as (items done, total,
 * overall percent). The command.json in that folder is reset once, before the first item, rather
 * than per item. The batch stops at the first cancellation or failure and returns a
 * BatchImportExportResult with how many items finished. An empty or null list returns success with
 * a count of 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Uitls;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 多选批量导出多个方案（步骤2_multi_export_success.md）
    /// </summary>
    public static class BatchPlayListExportBLL
    {
        public static BatchImportExportResult Export(
            IReadOnlyList<PlayListData> playlists,
            DeviceModel deviceModel,
            string selectPath,
            System.Action<int, int, int> onProgress,
            CancellationToken cancellationToken)
        {
            if (playlists == null || playlists.Count == 0)
            {
                NLogHelper.LogDebug("BatchPlayListExport skipped: empty playlist list");
                return BatchImportExportResult.SuccessResult(0);
            }

            int total = playlists.Count;
            NLogHelper.LogInfo($"BatchPlayListExport start, total={total}, path={selectPath}");

            string exportRoot = ImportExportShared.GetExportPath(selectPath, "");

            // 与老逻辑一致：批量开始前删除聚合目录中已存在的旧 command.json
            string commandJsonPath = Path.Combine(exportRoot, "command.json");
            CommandJsonMergeHelper.ResetCommandFile(commandJsonPath);

            for (int i = 0; i < total; i++)
            {
                // 在单个方案开始前检查取消
                if (cancellationToken.IsCancellationRequested)
                {
                    // A cancel seen before item i starts means exactly i items are done, because
                    // each earlier item either succeeded or ended the loop.
                    NLogHelper.LogInfo($"BatchPlayListExport canceled before item, completed={i}/{total}");
                    return BatchImportExportResult.CanceledResult(i, total);
                }

                PlayListData playList = playlists[i];
                // 后台列表大小来自 OwnFileSize，可能为 0，这里保持下限 1
                long sizeWeight = System.Math.Max(System.Convert.ToInt64(playList.OwnFileSize), 1L);
                // The start of item i reports the same percent as the end of item i - 1; for
                // example, with 3 items, item 1 starts at 33.
                onProgress?.Invoke(i, total, BatchImportExportProgress.CalculateDisplayPercent(total, 0, i));
                NLogHelper.LogDebug($"BatchPlayListExport item start, index={i + 1}/{total}, name={playList.Name}, bytes={sizeWeight}");

                string failMessage = null;
                ExportErrorCode failCode = ExportErrorCode.Unknown;
                // On a Failed status the callback records a message and reports no progress. For
                // other statuses, ImportExportShared.CalculateOverallProgress turns the status and
                // inner percent into 0–100 for item i. failCode keeps the last code reported
                // through the final argument and stays Unknown if none arrives, so a failure
                // without a code still carries a non-Success code.
                bool success = PlayListExportBLL.ExportPlayList(playList, deviceModel, selectPath, false,
                    (status, innerPct, err) =>
                    {
                        // 仅转发进度/错误给批量层做总体进度与失败记录，单方案弹幕由 Task 层跳过
                        if (status == ProgressStatus.Failed)
                        {
                            failMessage = string.IsNullOrEmpty(err) ? ResourceDictionaryManager.GetResource("Program_Export_Failed") : err;
                            return;
                        }

                        double inner = ImportExportShared.CalculateOverallProgress(status, innerPct);
                        int displayPct = BatchImportExportProgress.CalculateDisplayPercent(total, inner, i);
                        onProgress?.Invoke(i, total, displayPct);
                    },
                    cancellationToken, false,
                    code => failCode = code);

                // 策略 A：单个方案取消后立即停止整批操作，不再触发后续方案，completed 取当前已成功数量
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation is checked before success, so an item that failed while the
                    // token was set yields a canceled result, not a failed one.
                    int canceledCompleted = BatchImportExportResult.GetCanceledCompletedCount(success, i);
                    NLogHelper.LogInfo($"BatchPlayListExport canceled after item, completed={canceledCompleted}/{total}, name={playList.Name}");
                    return BatchImportExportResult.CanceledResult(canceledCompleted, total);
                }

                if (!success)
                {
                    string error = failMessage ?? ResourceDictionaryManager.GetResource("Program_Export_Failed");
                    NLogHelper.LogError($"BatchPlayListExport failed, index={i + 1}/{total}, name={playList.Name}, error={error}");
                    // completed is i because items 0 to i - 1 succeeded and the failed item is not
                    // counted.
                    return BatchImportExportResult.FailedResult(playList.Name, error, completed: i, total, failCode);
                }

                // Example: after item 1 of 3 succeeds, this reports (2, 3, 67).
                onProgress?.Invoke(i + 1, total, BatchImportExportProgress.CalculateDisplayPercent(total, 0, i + 1));
                NLogHelper.LogDebug($"BatchPlayListExport item success, index={i + 1}/{total}, name={playList.Name}");
            }

            NLogHelper.LogInfo($"BatchPlayListExport success, total={total}, path={selectPath}");
            return BatchImportExportResult.SuccessResult(total);
        }
    }
}
