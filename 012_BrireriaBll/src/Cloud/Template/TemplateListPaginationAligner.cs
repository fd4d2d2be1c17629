/*
 * Helps a wrapping grid decide whether to fetch another page so that its last row ends full.
 */
using System;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// 确保视口被多行 Wrap 填满，允许继续翻页
    /// </summary>
    public static class TemplateListPaginationAligner
    {
        /// <summary>
        /// True only when the server has more and the last row is partial: 20 items in 6 columns
        /// leaves 2, so fetch again; 24 or 0 items do not.
        /// </summary>
        public static bool NeedsAnotherPage(int currentCount, int columnsPerRow, bool serverHasMore)
        {
            if (!serverHasMore || columnsPerRow <= 0)
            {
                return false;
            }

            return currentCount % columnsPerRow != 0;
        }

        /// <summary>
        /// 根据视口宽度估算每行格子数（至少 1）。
        /// </summary>
        public static int EstimateColumnsPerRow(double viewportWidth, double itemSlotWidth)
        {
            if (viewportWidth <= 0 || itemSlotWidth <= 0)
            {
                return 1;
            }

            return Math.Max(1, (int)(viewportWidth / itemSlotWidth));
        }
    }
}
