/*
 * Converts the progress of one item in a batch into a whole-batch percentage.
 */
using System;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 批量导入导出总体进度计算
    /// </summary>
    public static class BatchImportExportProgress
    {
        /// <summary>
        /// 单方案内进度（0–100）折算为批量任务总体进度（0–100）
        /// </summary>
        public static int CalculateDisplayPercent(int totalItems, double innerPercent0To100, int itemIndexInProgress)
        {
            // Example: with 4 items, item index 1 at 50% gives (1 + 0.5) / 4 × 100 = 37.5, which
            // Math.Round takes to 38. A total of 0 counts as 1, and results above 100 are clamped.
            totalItems = Math.Max(totalItems, 1);
            innerPercent0To100 = Math.Clamp(innerPercent0To100, 0, 100);
            itemIndexInProgress = Math.Max(itemIndexInProgress, 0);

            double overall = ((itemIndexInProgress + innerPercent0To100 / 100.0) / totalItems) * 100.0;
            return (int)Math.Clamp(Math.Round(overall), 0, 100);
        }
    }
}
