/*
 * Keeps a bindable list from growing without limit. Append adds to Items, but when Items already
 * holds capacity entries it first cuts the list down to the newest retainCountAfterTrim entries.
 * The cut goes through a private ObservableCollection subclass that rewrites its backing list
 * directly and then raises a single Reset notification instead of one Remove per dropped entry.
 * Reset(items) clears the list and sends every item through Append, so an input longer than
 * capacity is trimmed the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Brireria.UI.Toolsmenu.SshShell.Models
{
    /// <summary>
    /// 上界保护的 ObservableCollection。
    /// 当条目数达到 <see cref="_capacity"/> 时触发一次性批量裁剪，只保留最近的
    /// <see cref="_retainCountAfterTrim"/> 条。
    /// </summary>
    /// <remarks>
    /// 设计要点：
    /// - 摊销 O(1)：每当达到 capacity 才触发一次 O(capacity) 的裁剪；
    /// - 可避免旧前缀每次裁剪都做一轮删除数个 CollectionChanged 事件；
    /// - 裁剪完成后通过 Reset 事件让绑定 UI 重置；
    /// </remarks>
    public sealed class BoundedObservableCollection<T>
    {
        private readonly int _capacity;
        private readonly int _retainCountAfterTrim;

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="capacity">容量上界（条数）。</param>
        /// <param name="retainCountAfterTrim">触发裁剪后保留的最近条数。</param>
        public BoundedObservableCollection(int capacity, int retainCountAfterTrim)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            if (retainCountAfterTrim <= 0 || retainCountAfterTrim > capacity)
            {
                throw new ArgumentOutOfRangeException(nameof(retainCountAfterTrim));
            }

            _capacity = capacity;
            _retainCountAfterTrim = retainCountAfterTrim;
            Items = new ResettableObservableCollection<T>();
        }

        /// <summary>底层 ObservableCollection（供绑定使用）。</summary>
        public ObservableCollection<T> Items { get; }

        /// <summary>
        /// 追加一条并在达到容量上界时裁剪。
        /// </summary>
        public void Append(T item)
        {
            // The trim runs before the add, so the list reaches capacity entries and holds
            // retain+1 just after a trim. Example: with capacity 10 and retain 6, the 11th Append
            // sees Count 10, keeps entries 4..9, then adds one, leaving 7.
            if (Items.Count >= _capacity)
            {
                TrimToRecentItems();
            }

            Items.Add(item);
        }

        /// <summary>
        /// 清空并批量写入新数据（用于会话恢复等场景）。
        /// </summary>
        public void Reset(IEnumerable<T> items)
        {
            Items.Clear();
            foreach (var item in items)
            {
                Append(item);
            }
        }

        /// <summary>
        /// 执行裁剪：跳过前缀后一次性替换为最近的条目。
        /// 只发出一次 Reset 事件，避免逐个删除导致的布局抖动。
        /// </summary>
        private void TrimToRecentItems()
        {
            // skipCount is the number of oldest entries dropped from the front. Items[skipCount..]
            // is copied in order into a list sized for exactly the kept entries.
            var skipCount = Math.Max(0, Items.Count - _retainCountAfterTrim);
            var trimmed = new List<T>(Items.Count - skipCount);
            for (var i = skipCount; i < Items.Count; i++)
            {
                trimmed.Add(Items[i]);
            }

            ((ResettableObservableCollection<T>)Items).ReplaceAll(trimmed);
        }

        /// <summary>
        /// 可重置的 ObservableCollection，额外暴露 ReplaceAll 方法。
        /// </summary>
        private sealed class ResettableObservableCollection<TItem> : ObservableCollection<TItem>
        {
            public void ReplaceAll(IEnumerable<TItem> items)
            {
                // Writes go to the protected backing list, so no per-item CollectionChanged is
                // raised. The Count and indexer property notices and the single Reset after them
                // tell bindings to re-read the whole list.
                Items.Clear();
                foreach (var item in items)
                {
                    Items.Add(item);
                }

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
