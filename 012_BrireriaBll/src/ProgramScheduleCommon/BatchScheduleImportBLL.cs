/*
 * Imports every program listed in the command file under the selected path's base folder, in file
 * order, through ScheduleImportBLL.StartImport. A missing or empty command file fails the batch. A
 * pre-check then confirms that each entry's folder lies inside the program directory and exists,
 * so nothing is imported unless all folders pass. The loop then mirrors batch export: it checks
 * cancellation before and after each item, stops at the first failure, and reports progress at the
 * start of each item, from the file-copy callback, and after it succeeds.
 */
using System.Collections.Generic;
using System.IO;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel.USBProgram;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 批量节目导入业务类
    /// 负责扫描U盘对应目录下所有节目子目录，逐个调用 StartImport 完成每个节目的导入
    /// </summary>
    public static class BatchScheduleImportBLL
    {
        /// <summary>
        /// 批量导入节目入口
        /// </summary>
        public static BatchImportExportResult Import(string selectPath, List<string> scheduleNames,
            List<string> programNames, System.Action<int, int, int>? onProgress,
            System.Threading.CancellationToken cancellationToken)
        {
            // Unlike the export variant, GetImportPath only builds the path and creates no
            // directories.
            string importFolder = ImportExportShared.GetImportPath(selectPath);
            string commandFile = Path.Combine(importFolder, ImportExportShared._commandfile);

            USBProgramJsonModel? commandModel = ScheduleImportBLL.GetJsonFileData(commandFile);
            // command.json 缺失或节目条目为空时，无节目可导入：返回明确失败，区分"零条目"与"全部跳过/全部成功"
            if (commandModel == null || commandModel.ProgramInfos.Count == 0)
            {
                // Both counts are zero because no item was attempted.
                NLogHelper.LogError($"BatchScheduleImport precheck failed: no schedule in command.json, path={commandFile}");
                return BatchImportExportResult.FailedResult(string.Empty,
                    ResourceDictionaryManager.GetResource("Program_BatchImport_NoSchedule"), 0, 0);
            }

            // 事先检查U盘中所有对应节目是否存在
            string programRoot = ImportExportShared.GetImportPath(selectPath, ImportExportShared._programPath);
            // The whole list is checked before any import starts, so one bad entry aborts the
            // batch with nothing imported.
            foreach (var info in commandModel.ProgramInfos)
            {
                // info.Url comes from the command file and is joined under the program folder as
                // given.
                string scheduleFolder = ImportExportShared.GetImportPath(selectPath, Path.Combine(ImportExportShared._programPath, info.Url));
                // An entry fails either when its Url resolves outside the program root, for
                // example "../other", or when the resolved folder does not exist.
                if (!IsInsideFolder(programRoot, scheduleFolder) || !Directory.Exists(scheduleFolder))
                {
                    NLogHelper.LogError($"BatchScheduleImport precheck failed: schedule folder missing, name={info.Name}, path={scheduleFolder}");
                    return BatchImportExportResult.FailedResult(info.Name,
                        ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramFolderNotExist"), 0, commandModel.ProgramInfos.Count);
                }
            }

            // The count is taken only after the pre-check has passed.
            int total = commandModel.ProgramInfos.Count;
            NLogHelper.LogInfo($"BatchScheduleImport start, total={total}, path={selectPath}", "Import");

            for (int i = 0; i < total; i++)
            {
                // Checked before each item, so i imports have completed when cancellation is seen
                // here.
                if (cancellationToken.IsCancellationRequested)
                {
                    NLogHelper.LogInfo($"BatchScheduleImport canceled before item, completed={i}/{total}", "Import");
                    return BatchImportExportResult.CanceledResult(i, total);
                }

                ProgramInfo info = commandModel.ProgramInfos[i];
                // Used only in the log line; a size of zero or less is shown as 1.
                long scheduleBytes = info.Size >0 ? info.Size : 1;
                int displayPercent = BatchImportExportProgress.CalculateDisplayPercent(total, 0d, i);
                onProgress?.Invoke(i, total, displayPercent);
                NLogHelper.LogDebug($"BatchScheduleImport item start, index={i + 1}/{total}, name={info.Name}, bytes={scheduleBytes}", "Import");

                // StartImport sets this by ref on failure, and it is turned into the message text
                // below.
                ImportErrorCode errorCode = ImportErrorCode.Success;
                bool ok = ScheduleImportBLL.StartImport(info, importFolder, scheduleNames, programNames, ref errorCode,
                    fileProgress =>
                    {
                        // The file progress is used directly as the in-item percent; unlike
                        // export, it is not passed through CalculateOverallProgress.
                        int totalDisplayPercent = BatchImportExportProgress.CalculateDisplayPercent(total, fileProgress, i);
                        onProgress?.Invoke(i, total, totalDisplayPercent);
                    }, cancellationToken);

                // Checked after the call because the import can return early on cancellation; ok
                // decides whether item i counts as completed.
                if (cancellationToken.IsCancellationRequested)
                {
                    // 只在真正写入 command.json 才返回已完成，避免取消前断电丢条目
                    int canceledCount = BatchImportExportResult.GetCanceledCompletedCount(ok, i);
                    NLogHelper.LogInfo($"BatchScheduleImport canceled after item, completed={canceledCount}/{total}, name={info.Name}", "Import");
                    return BatchImportExportResult.CanceledResult(canceledCount, total);
                }

                // The first failure ends the batch; unlike export, no error code is passed to
                // FailedResult.
                if (!ok)
                {
                    string err = ScheduleImportBLL.GetImportErrorString(errorCode);
                    NLogHelper.LogError($"BatchScheduleImport failed, index={i + 1}/{total}, name={info.Name}, error={err}");
                    return BatchImportExportResult.FailedResult(info.Name, err, i, total);
                }

                // Reports i + 1 items done with zero progress into the next one.
                onProgress?.Invoke(i + 1, total, BatchImportExportProgress.CalculateDisplayPercent(total, 0d, i + 1));
                NLogHelper.LogDebug($"BatchScheduleImport item success, index={i + 1}/{total}, name={info.Name}", "Import");
            }

            NLogHelper.LogInfo($"BatchScheduleImport success, total={total}, path={selectPath}", "Import");
            return BatchImportExportResult.SuccessResult(total);
        }

        /// <summary>
        /// Tells whether path resolves to baseFolder or somewhere below it. Both paths are made
        /// absolute first, so "." and ".." segments are resolved. For base /u/nova/program, the
        /// path /u/nova/program/a gives "a" (true), and the base itself gives "." (true).
        /// /u/nova/other gives "../other" (false). A path on another drive gives a rooted result
        /// (false).
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                string relative = Path.GetRelativePath(Path.GetFullPath(baseFolder), Path.GetFullPath(path));
                // Rejects a rooted result (a different root) and any result that is ".." or starts
                // with ".." plus either separator.
                return !Path.IsPathRooted(relative)
                    && relative != ".."
                    && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                    && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
            }
            catch (System.Exception)
            {
                // Invalid path text makes GetFullPath throw, and such a path counts as outside.
                return false;
            }
        }
    }
}
