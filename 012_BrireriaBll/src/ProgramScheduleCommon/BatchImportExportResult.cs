/*
 * Immutable outcome of a batch import or export, built through its factory methods. A success
 * counts every item, a failure carries the failed item's name, message and optional error code,
 * and a cancellation carries the number of items finished. GetCanceledCompletedCount supplies that
 * finished count when a batch stops on cancellation.
 */
using System;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 批量导入/导出的整体结果（值对象，不依赖 UI）
    /// 取消语义：任一方案取消后立即停止整批操作，整批以取消结束，策略 A
    /// </summary>
    public sealed class BatchImportExportResult
    {
        /// <summary>
        /// 批量操作结果类型
        /// </summary>
        public BatchImportExportOutcome Outcome { get; init; }

        /// <summary>
        /// 已处理完成的方案数（取消时为已经成功处理的数量，供 Toast 动态展示）
        /// </summary>
        public int CompletedCount { get; init; }

        /// <summary>
        /// 本批次总方案数，完全成功时弹幕固定使用该值展示
        /// </summary>
        public int TotalCount { get; init; }

        /// <summary>
        /// 失败的方案结果（方案名、错误信息、错误码），供调用方输出日志后再展示错误弹幕
        /// </summary>
        public BatchImportExportItemResult FailedItem { get; private set; }

        /// <summary>
        /// 构建完全成功的批量结果
        /// </summary>
        public static BatchImportExportResult SuccessResult(int total)
        {
            return new BatchImportExportResult
            {
                Outcome = BatchImportExportOutcome.Success,
                CompletedCount = total,
                TotalCount = total
            };
        }

        /// <summary>
        /// 构建失败结果，completed 为已成功处理的数量
        /// </summary>
        public static BatchImportExportResult FailedResult(string name, string error, int completed, int total, ExportErrorCode? errorCode = null)
        {
            // FailedItem has a private setter and is set only here, so it is null for success and
            // canceled results.
            BatchImportExportResult result = new BatchImportExportResult
            {
                Outcome = BatchImportExportOutcome.Failed,
                CompletedCount = completed,
                TotalCount = total
            };
            // A Success error code makes the initializer throw ArgumentException before any result
            // is returned; null is allowed and means no code.
            result.FailedItem = new BatchImportExportItemResult
            {
                Name = name,
                Outcome = BatchImportExportOutcome.Failed,
                ErrorMessage = error,
                ErrorCode = errorCode == ExportErrorCode.Success
                    ? throw new ArgumentException("A failed export cannot carry Success", nameof(errorCode))
                    : errorCode
            };
            return result;
        }

        /// <summary>
        /// 构建取消结果，completed 为已成功处理的数量（当前失败不计入）
        /// </summary>
        public static BatchImportExportResult CanceledResult(int completed, int total)
        {
            return new BatchImportExportResult
            {
                Outcome = BatchImportExportOutcome.Canceled,
                CompletedCount = completed,
                TotalCount = total
            };
        }

        /// <summary>
        /// 批量遍历中用户取消时的成功计数修正。
        /// 策略 A：第 itemIndex（0 起）项被取消且尚未成功时，completed = itemIndex；该项已成功则 completed = itemIndex + 1
        /// </summary>
        public static int GetCanceledCompletedCount(bool itemSucceeded, int itemIndex)
        {
            // Example: a cancel during index 2 gives 3 if that item succeeded and 2 if it did not.
            // A negative index that did not succeed gives 0.
            return itemSucceeded ? itemIndex + 1 : Math.Max(itemIndex, 0);
        }
    }
}
