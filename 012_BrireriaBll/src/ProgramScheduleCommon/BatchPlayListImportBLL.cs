/*
 * Imports every plan listed in the command.json of the chosen USB folder, one after another,
 * through PlayListImportBLL.StartImport. Before anything is imported, it requires at least one
 * entry and checks that each entry's folder under "program" exists; a missing folder fails the
 * whole batch with zero items done. The loop then mirrors the batch export: cancellation is
 * checked before and after each item, the first failure stops the batch, and onProgress receives
 * (items done, total, overall percent). The outcome also carries the first imported plan and
 * whether any plan reported NotPermanentlyValid.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 批量导入结果：包含首个导入方案数据（供 ViewModel 选中），对应老逻辑事件参数 NotifyImportPlayListCompleted(true, playListData, isTooltip)
    /// </summary>
    public sealed class BatchPlayListImportOutcome
    {
        /// <summary>
        /// Defaults to a success of 0 items, so an outcome built without a Result still reads as
        /// success.
        /// </summary>
        public BatchImportExportResult Result { get; init; } = BatchImportExportResult.SuccessResult(0);

        /// <summary>
        /// 本批次第一个成功导入的方案，用于导入完成后定位选中；无成功方案时为 null
        /// </summary>
        public PlayListData FirstImported { get; init; }

        /// <summary>
        /// 本批次非永久免费版且至少有一个方案导致发送 Toast
        /// </summary>
        public bool IsTooltip { get; init; }
    }

    /// <summary>
    /// 多选批量导入多个方案（步骤3_multi_import_success.md）
    /// </summary>
    public static class BatchPlayListImportBLL
    {
        /// <summary>同下，取消令牌以 ct 给出（null 为不可取消）</summary>
        public static BatchPlayListImportOutcome Import(string selectPath, List<string> programNames,
            System.Action<int, int, int> onProgress, CancellationToken? ct) =>
            Import(selectPath, programNames, onProgress, ct ?? CancellationToken.None);

        /// <summary>
        /// 批量导入
        /// </summary>
        /// <param name="selectPath">选中的父 usb 目录</param>
        /// <param name="programNames">另存为时的候选名称（可为 null）</param>
        /// <param name="onProgress">批量进度回调（已成功数, 总数, 总体进度%）</param>
        /// <param name="cancellationToken">取消 token</param>
        public static BatchPlayListImportOutcome Import(
            string selectPath,
            List<string> programNames,
            System.Action<int, int, int> onProgress,
            CancellationToken cancellationToken)
        {
            // The same import root is used to find command.json and is passed to StartImport. The
            // per-plan folders in the precheck are built from selectPath with program/<Url>.
            string usbPath = ImportExportShared.GetImportPath(selectPath, "");
            string fileOpenPath = Path.Combine(usbPath, "command.json");

            var commandList = PlayListImportBLL.GetJsonFileData(fileOpenPath);
            // A missing or empty command.json gives a failed result with an empty name and a total
            // of 0, so callers see a failure rather than a successful import of nothing.
            if (commandList == null || commandList.ProgramInfos.Count == 0)
            {
                string error = ResourceDictionaryManager.GetResource("Program_BatchImport_NoProgram");
                NLogHelper.LogError($"BatchPlayListImport precheck failed: no program in command.json, path={fileOpenPath}");
                return new BatchPlayListImportOutcome
                {
                    Result = BatchImportExportResult.FailedResult(string.Empty, error, completed: 0, total: 0)
                };
            }

            // 预校验方案文件夹存在性（对应步骤5_multi_import_failed.md 方案资源缺失）
            foreach (var programInfo in commandList.ProgramInfos)
            {
                // All folders are checked before the first import starts, so even a missing folder
                // for the last plan fails the batch before any plan is imported. The first missing
                // folder found is the one reported.
                string programPath = ImportExportShared.GetImportPath(selectPath, Path.Combine("program", programInfo.Url));
                if (!Directory.Exists(programPath))
                {
                    string error = ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramFolderNotExist");
                    NLogHelper.LogError($"BatchPlayListImport precheck failed: program folder missing, name={programInfo.Name}, path={programPath}");
                    return new BatchPlayListImportOutcome
                    {
                        Result = BatchImportExportResult.FailedResult(programInfo.Name, error, completed: 0, total: commandList.ProgramInfos.Count)
                    };
                }
            }

            int total = commandList.ProgramInfos.Count;
            PlayListData firstImported = null;
            bool hasImportToolTip = false;
            NLogHelper.LogInfo($"BatchPlayListImport start, total={total}, path={selectPath}");

            for (int i = 0; i < total; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    NLogHelper.LogInfo($"BatchPlayListImport canceled before item, completed={i}/{total}");
                    return new BatchPlayListImportOutcome
                    {
                        Result = BatchImportExportResult.CanceledResult(i, total),
                        FirstImported = firstImported
                    };
                }

                var programInfo = commandList.ProgramInfos[i];
                // sizeWeight floors Size at 1 but only feeds the log line below.
                long sizeWeight = System.Math.Max(programInfo.Size, 1L);
                onProgress?.Invoke(i, total, BatchImportExportProgress.CalculateDisplayPercent(total, 0, i));
                NLogHelper.LogDebug($"BatchPlayListImport item start, index={i + 1}/{total}, name={programInfo.Name}, bytes={sizeWeight}");

                // 单方案内部进度按 0–100 折算为批量总体进度
                ImportErrorCode innerCode = ImportErrorCode.Success;
                // innerCode is declared inside the loop, so each plan starts from Success, and
                // StartImport writes its result code back through ref. File progress is scaled to
                // batch progress for plan i; for example, with 2 plans, plan 1 at 40 gives (1 +
                // 0.4) / 2 × 100 = 70.
                var (success, importedItem) = PlayListImportBLL.StartImport(
                    programInfo, usbPath, programNames, ref innerCode,
                    fileProgress =>
                    {
                        int displayPct = BatchImportExportProgress.CalculateDisplayPercent(total, fileProgress, i);
                        onProgress?.Invoke(i, total, displayPct);
                    },
                    cancellationToken);

                if (success)
                {
                    // Only the first success is kept, so later plans do not change which plan is
                    // selected after import. It is also returned with canceled and failed
                    // outcomes.
                    if (firstImported == null)
                    {
                        firstImported = importedItem;
                    }
                    // 对应老逻辑 IsImportTooltip：仅非永久免费版且发生「非永久」错误时为 true，不识别为失败
                    if (innerCode == ImportErrorCode.NotPermanentlyValid)
                    {
                        // NotPermanentlyValid on a successful plan only sets the tooltip flag; the
                        // plan still counts as done.
                        hasImportToolTip = true;
                    }
                }

                // 任一方案取消后立即停止整批，completed 取当前已成功数量（当前失败不计入）
                if (cancellationToken.IsCancellationRequested)
                {
                    // Checked before the failure branch, so a plan that failed while cancellation
                    // was requested gives a canceled outcome. Canceled and failed outcomes leave
                    // IsTooltip false even if an earlier plan set the flag.
                    int canceledCompleted = BatchImportExportResult.GetCanceledCompletedCount(success, i);
                    NLogHelper.LogInfo($"BatchPlayListImport canceled after item, completed={canceledCompleted}/{total}, name={programInfo.Name}");
                    return new BatchPlayListImportOutcome
                    {
                        Result = BatchImportExportResult.CanceledResult(canceledCompleted, total),
                        FirstImported = firstImported
                    };
                }

                if (!success)
                {
                    // The message comes from the plan's result code. Unlike the batch export, no
                    // error code is attached to the failed result.
                    string error = PlayListImportBLL.GetImportErrorString(innerCode);
                    NLogHelper.LogError($"BatchPlayListImport failed, index={i + 1}/{total}, name={programInfo.Name}, error={error}");
                    return new BatchPlayListImportOutcome
                    {
                        Result = BatchImportExportResult.FailedResult(programInfo.Name, error, completed: i, total: total),
                        FirstImported = firstImported
                    };
                }

                // With plan i done, i + 1 plans are complete; for example, (2, 3, 67) after the
                // second of three.
                onProgress?.Invoke(i + 1, total, BatchImportExportProgress.CalculateDisplayPercent(total, 0, i + 1));
                NLogHelper.LogDebug($"BatchPlayListImport item success, index={i + 1}/{total}, name={programInfo.Name}");
            }

            NLogHelper.LogInfo($"BatchPlayListImport success, total={total}, path={selectPath}, isTooltip={hasImportToolTip}");
            // IsTooltip is set only on this full-success outcome.
            return new BatchPlayListImportOutcome
            {
                Result = BatchImportExportResult.SuccessResult(total),
                FirstImported = firstImported,
                IsTooltip = hasImportToolTip
            };
        }
    }
}
