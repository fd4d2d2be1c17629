using System;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.UI.MonitorControl.View.Home
{
    /// <summary>
    /// 折叠计算结果：每张卡是否显示；以及是否需要二级菜单入口。
    /// <para>
    /// - CardVisible：每张卡的最终可见性（已组合 IsAvailable + IsExpanded）。
    /// - IsToggleVisible：可用卡数是否超过 N → 需要显示“更多/收起”入口。
    /// </para>
    /// </summary>
    public readonly record struct HomeCardFoldResult(
        bool[] CardVisible,
        bool IsToggleVisible);

    /// <summary>
    /// 首页折叠纯逻辑：仅依赖 IsAvailable 列表、N 与展开态，不碰 UI。
    /// <para>
    /// 规则：
    /// - 折叠生效条件：可用卡数 &gt; N
    /// - 折叠态取前 N-1 个可用卡，第 N 格留给二级菜单；展开态展示全部
    /// </para>
    /// </summary>
    public static class HomeCardFoldCalculator
    {
        /// <summary>
        /// Example: 3 columns and 2 rows give 6 slots. With 8 available cards collapsed, the first
        /// 5 in list order are shown and the sixth slot holds the toggle. Expanded, all 8 are
        /// shown. With 6 available, nothing folds. Rows or columns of 0 or less count as 1, so a
        /// single slot that folds shows no cards.
        /// </summary>
        public static HomeCardFoldResult Calculate(
            IReadOnlyList<bool> isAvailable,
            int columns,
            int rows,
            bool isExpanded)
        {
            // 首页初期 X=Y=1，折叠规则须按 X*Y 泛化。
            int cardSlotCount = Math.Max(1, rows) * Math.Max(1, columns);
            bool availableCountExceedsSlots = isAvailable.Count(available => available) > cardSlotCount;
            bool shouldFold = availableCountExceedsSlots && !isExpanded;
            // The limit counts available cards only. Unavailable cards are skipped without using
            // up a slot.
            int visibleAvailableLimit = shouldFold ? cardSlotCount - 1 : int.MaxValue;

            var cardVisible = new bool[isAvailable.Count];
            int visibleAvailableCount = 0;
            for (int index = 0; index < isAvailable.Count && visibleAvailableCount < visibleAvailableLimit; index++)
            {
                // 不可用一律不显示
                if (!isAvailable[index])
                    continue;

                cardVisible[index] = true;
                visibleAvailableCount++;
            }

            // Toggle visibility ignores isExpanded, so the toggle stays visible in the expanded
            // view and can collapse it again.
            return new HomeCardFoldResult(cardVisible, availableCountExceedsSlots);
        }
    }
}
