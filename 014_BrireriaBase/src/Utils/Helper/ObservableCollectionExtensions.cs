/*
 * Sorts an ObservableCollection in place. Each overload computes a sorted snapshot with LINQ, then
 * walks it and moves elements into position with Move, so observers see a series of moves rather
 * than a reset. Both overloads use IndexOfFrom to locate each element and stop early if the
 * element count changes midway. They log errors instead of throwing, which can leave the
 * collection partly sorted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// ObservableCollection 扩展方法
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// 对 ObservableCollection 进行排序
        /// </summary>
        /// <typeparam name="T">元素类型</typeparam>
        /// <param name="collection">要排序的集合</param>
        /// <param name="keySelector">排序键选择器</param>
        public static void Sort<T>(this ObservableCollection<T> collection, Func<T, IComparable> keySelector)
        {
            // A null collection is logged and ignored rather than throwing.
            if (collection == null)
            {
                NLogHelper.LogDebug(LogModuleType.UserInterface, "ObservableCollection.Sort 失败: 集合为空");
                return;
            }

            if (collection.Count <= 1)
            {
                NLogHelper.LogDebug(LogModuleType.UserInterface, $"ObservableCollection.Sort 取消: 集合元素数量 <= 1, 无需排序");
                return;
            }

            var originalCount = collection.Count;
            NLogHelper.LogDebug(LogModuleType.UserInterface, $"开始对 ObservableCollection 排序: 元素数量={originalCount}, 类型={typeof(T).Name}");

            try
            {
                // OrderBy is a stable sort, so elements with equal keys keep their relative order.
                // The snapshot stays fixed while the collection is rearranged.
                var sortedItems = collection.OrderBy(keySelector).ToList();

                if (sortedItems.Count != originalCount)
                {
                    NLogHelper.LogInfo(LogModuleType.UserInterface, $"ObservableCollection.Sort 警告: 排序前后数量不一致 - 原始={originalCount}, 排序后={sortedItems.Count}");
                }

                // Position i receives the i-th sorted element, and the search starts at i because
                // earlier slots are already final. For [c, a, b]: i=0 moves a from 1 to 0, giving
                // [a, c, b]; i=1 moves b from 2 to 1, giving [a, b, c]; i=2 leaves c in place.
                for (int i = 0; i < sortedItems.Count; i++)
                {
                    // A changed count means the snapshot no longer matches the collection, so the
                    // loop stops and keeps whatever order was reached.
                    if (collection.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.UserInterface, $"ObservableCollection.Sort 失败: 排序过程中集合被修改 - 原始={originalCount}, 当前={collection.Count}, 索引={i}");
                        return;
                    }

                    var currentIndex = IndexOfFrom(collection, sortedItems[i], i);
                    // An element missing from i onward is skipped, and slot i keeps its current
                    // element.
                    if (currentIndex == -1)
                    {
                        NLogHelper.LogInfo(LogModuleType.UserInterface, $"ObservableCollection.Sort 警告: 元素不在集合中 - 索引={i}, 元素={sortedItems[i]}");
                        continue;
                    }

                    if (currentIndex != i)
                    {
                        if (currentIndex >= collection.Count || i >= collection.Count)
                        {
                            NLogHelper.LogInfo(LogModuleType.UserInterface, $"ObservableCollection.Sort 失败: 索引越界 - currentIndex={currentIndex}, targetIndex={i}, count={collection.Count}");
                            return;
                        }
                        collection.Move(currentIndex, i);
                    }
                }
                
                NLogHelper.LogDebug(LogModuleType.UserInterface, $"ObservableCollection.Sort 完成: 排序成功, 元素数量={collection.Count}");
            }
            catch (ArgumentOutOfRangeException ex)
            {
                NLogHelper.LogError(LogModuleType.UserInterface, $"ObservableCollection.Sort 异常: 索引越界 - 当前数量={collection.Count}, 原始数量={originalCount}", ex);
            }
            catch (InvalidOperationException ex)
            {
                NLogHelper.LogError(LogModuleType.UserInterface, $"ObservableCollection.Sort 异常: 集合在迭代过程中被修改 - 当前数量={collection.Count}, 原始数量={originalCount}", ex);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UserInterface, $"ObservableCollection.Sort 异常: 未知错误 - 类型={ex.GetType().Name}, 当前数量={collection.Count}, 原始数量={originalCount}", ex);
            }
        }

        /// <summary>
        /// 对 ObservableCollection 进行排序（使用比较器）
        /// </summary>
        /// <typeparam name="T">元素类型</typeparam>
        /// <param name="collection">要排序的集合</param>
        /// <param name="comparison">比较函数</param>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            // Unlike the key-selector overload, null inputs and short collections return without
            // logging.
            if (collection == null || collection.Count <= 1 || comparison == null)
                return;

            var originalCount = collection.Count;

            try
            {
                // Comparer.Create adapts the delegate so OrderBy can use it, and elements that
                // compare equal keep their input order.
                var sortedItems = collection.OrderBy(x => x, Comparer<T>.Create(comparison)).ToList();

                for (int i = 0; i < sortedItems.Count; i++)
                {
                    if (collection.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.UserInterface, $"ObservableCollection.Sort(Comparison) 中断: 排序过程中集合被修改 原始={originalCount} 当前={collection.Count}");
                        return;
                    }
                    var currentIndex = IndexOfFrom(collection, sortedItems[i], i);
                    // Missing elements are skipped silently here.
                    if (currentIndex >= 0 && currentIndex != i)
                        collection.Move(currentIndex, i);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.UserInterface, $"ObservableCollection.Sort(Comparison) 异常: {ex.GetType().Name} 当前={collection.Count} 原始={originalCount}", ex);
            }
        }

        /// <summary>
        /// Searches linearly by default equality from startIndex and returns -1 if nothing matches.
        /// With duplicates it finds the first unplaced copy, and the whole sort costs O(n²)
        /// comparisons.
        /// </summary>
        private static int IndexOfFrom<T>(ObservableCollection<T> collection, T item, int startIndex)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int j = startIndex; j < collection.Count; j++)
            {
                if (comparer.Equals(collection[j], item))
                    return j;
            }
            return -1;
        }
    }
}
