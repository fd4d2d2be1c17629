/*
 * Exports an already ordered list of schedules one at a time into the selected folder and reports
 * the outcome as a single BatchImportExportResult. The command file under the export folder is
 * deleted once before the loop, so the per-schedule exports share a fresh file for this run. Each
 * item is handed to ScheduleExportBLL.ExportSchedule. The batch stops at the first failure or
 * cancellation, and the result carries how many items had finished. Progress is reported three
 * times per item: at its start, from the inner status callback, and after it succeeds.
 */
using System.Collections.Generic;
using System.IO;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 批量节目导出业务类
    /// 节目列表由调用方预先解析并排序后传入
    /// </summary>
    public static class BatchScheduleExportBLL
    {
        /// <summary>
        /// 批量导出节目入口
        /// </summary>
        /// <param name="schedules">已排序的节目数据</param>
        /// <param name="deviceModel">设备型号</param>
        /// <param name="selectPath">导出目标路径（U盘/SD卡验证模式）</param>
        /// <param name="onProgress">进度回调 (当前索引, 总数量, 总体进度 0-100)</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>BatchImportExportResult</returns>
        public static BatchImportExportResult Export(IReadOnlyList<ScheduleData> schedules,
            DeviceModel? deviceModel, string selectPath,
            System.Action<int, int, int>? onProgress,
            System.Threading.CancellationToken cancellationToken)
        {
            // A null or empty list returns success with zero items before the command file is
            // touched, so any existing file is left as it is.
            if (schedules == null || schedules.Count == 0)
            {
                NLogHelper.LogDebug("BatchScheduleExport skipped: empty schedule list", "Export");
                return BatchImportExportResult.SuccessResult(0);
            }

            int total = schedules.Count;
            NLogHelper.LogInfo($"BatchScheduleExport start, total={total}, path={selectPath}", "Export");

            // GetExportPath adds the base folder when needed and creates it, so the command file
            // path always points into an existing directory.
            string commandFilePath = Path.Combine(ImportExportShared.GetExportPath(selectPath), ImportExportShared._commandfile);
            // This must run once before the first item; clearing the file inside the loop would
            // drop entries written by earlier items.
            CommandJsonMergeHelper.ResetCommandFile(commandFilePath);

            for (int i = 0; i < total; i++)
            {
                // Checked before each item, so exactly i items are complete when cancellation is
                // seen here.
                if (cancellationToken.IsCancellationRequested)
                {
                    NLogHelper.LogInfo($"BatchScheduleExport canceled before item, completed={i}/{total}", "Export");
                    return BatchImportExportResult.CanceledResult(i, total);
                }

                ScheduleData schedule = schedules[i];
                // Used only in the log line; a size of zero or less is shown as 1.
                long scheduleBytes = schedule.FileSize >0 ? schedule.FileSize : 1;
                int displayPercent = BatchImportExportProgress.CalculateDisplayPercent(total, 0d, i);
                onProgress?.Invoke(i, total, displayPercent);
                NLogHelper.LogDebug($"BatchScheduleExport item start, index={i + 1}/{total}, name={schedule.Name}, bytes={scheduleBytes}", "Export");

                // Both values are set by the callbacks below and read after ExportSchedule
                // returns; they keep these defaults if no failure is reported.
                string? failMessage = null;
                ExportErrorCode failCode = ExportErrorCode.Unknown;
                bool exportOk = ScheduleExportBLL.ExportSchedule(schedule, deviceModel, selectPath, false,
                    (status, innerPct, errMsg) =>
                    {
                        // A Failed status only records the message and sends no progress; an empty
                        // error text falls back to the localized generic message.
                        if (status == ProgressStatus.Failed)
                        {
                            failMessage = string.IsNullOrEmpty(errMsg) ?
                                ResourceDictionaryManager.GetResource("Program_Export_Failed") : errMsg;
                            return;
                        }

                        // Maps the inner stage percent into 0-100 for this schedule, e.g.
                        // MediaCopy at 50 gives 35 + 0.5 × 64 = 67.
                        double scheduleProgress = ImportExportShared.CalculateOverallProgress(status, innerPct);
                        int totalDisplayPercent = BatchImportExportProgress.CalculateDisplayPercent(total, scheduleProgress, i);
                        onProgress?.Invoke(i, total, totalDisplayPercent);
                    }, cancellationToken, false, onFailCode: code => failCode = code);

                // Checked again after the call because the export can return early on
                // cancellation; exportOk decides whether item i counts as completed.
                if (cancellationToken.IsCancellationRequested)
                {
                    // 只在真正写入 command.json 才返回已完成，避免取消前断电丢条目
                    int canceledCount = BatchImportExportResult.GetCanceledCompletedCount(exportOk, i);
                    NLogHelper.LogInfo($"BatchScheduleExport canceled after item, completed={canceledCount}/{total}, name={schedule.Name}", "Export");
                    return BatchImportExportResult.CanceledResult(canceledCount, total);
                }

                // The first failure ends the batch and later items are not attempted; i is the
                // number of items finished before this one.
                if (!exportOk)
                {
                    string err = failMessage ?? ResourceDictionaryManager.GetResource("Program_Export_Failed");
                    NLogHelper.LogError($"BatchScheduleExport failed, index={i + 1}/{total}, name={schedule.Name}, error={err}");
                    return BatchImportExportResult.FailedResult(schedule.Name, err, i, total, failCode);
                }

                // Reports i + 1 items done with zero progress into the next one.
                onProgress?.Invoke(i + 1, total, BatchImportExportProgress.CalculateDisplayPercent(total, 0d, i + 1));
                NLogHelper.LogDebug($"BatchScheduleExport item success, index={i + 1}/{total}, name={schedule.Name}", "Export");
            }

            NLogHelper.LogInfo($"BatchScheduleExport success, total={total}, path={selectPath}", "Export");
            return BatchImportExportResult.SuccessResult(total);
        }
    }
}
