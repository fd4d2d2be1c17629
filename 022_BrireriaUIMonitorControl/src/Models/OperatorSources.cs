/*
 * Builds the source filter for the operation log: one "All" entry followed by one checkable entry
 * per platform value. Each entry reports its own check changes to OnItemChecked. OnItemChecked
 * keeps "All" and the platform entries mutually exclusive, then hands the owner either the checked
 * platform values or null. The _isUpdating flag stops the IsChecked changes made inside
 * OnItemChecked from re-entering it, so a click on an entry produces one callback to the owner.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 操作日志的操作来源筛选：第一项为“全部”，其后为各来源平台。勾选变化时回调勾选的平台列表，
    /// 选“全部”（或一个也没勾）时回调 null，即不按来源筛选
    /// </summary>
    public class OperatorSources : ViewModelBase
    {
        /// <summary>
        /// 运行记录的来源平台取值
        /// </summary>
        private static readonly int[] Platforms = { 0, 1, 2, 3 };

        /// <summary>
        /// Receives the list of checked platform values, or null when no source filter applies.
        /// </summary>
        private readonly Action<List<int>> _onChanged;
        /// <summary>
        /// Set while OnItemChecked is adjusting other entries, so their re-entrant calls return at
        /// once.
        /// </summary>
        private bool _isUpdating;

        public OperatorSources(Action<List<int>> onChanged)
        {
            _onChanged = onChanged;
            // Index 0 must hold the "All" entry, because OnItemChecked reads Items[0] directly.
            Items = new ObservableCollection<OperatorSourceItem>
            {
                new OperatorSourceItem(null, "All".GetResource(), OnItemChecked) { IsChecked = true },
            };
            foreach (var platform in Platforms)
            {
                // Labels come from RunRecordDisplayItem.PlatformText, so the filter shows the same
                // platform text as the log rows.
                Items.Add(new OperatorSourceItem(platform, RunRecordDisplayItem.PlatformText(platform), OnItemChecked));
            }
        }

        public ObservableCollection<OperatorSourceItem> Items { get; }

        private void OnItemChecked(OperatorSourceItem item)
        {
            if (_isUpdating)
            {
                return;
            }

            _isUpdating = true;
            // Example: with platforms 1 and 2 checked, checking "All" clears both, while
            // unchecking "All" clears nothing.
            if (item.Value == null && item.IsChecked)
            {
                // 选“全部”：取消其余各项
                foreach (var other in Items.Where(x => x.Value != null))
                {
                    other.IsChecked = false;
                }
            }
            else if (item.Value != null && item.IsChecked)
            {
                // Checking any platform unchecks "All"; unchecking a platform leaves the other
                // entries as they are.
                Items[0].IsChecked = false;
            }

            // Cleared before the callback so that the next click is handled normally.
            _isUpdating = false;
            var checkedPlatforms = Items.Where(x => x.Value != null && x.IsChecked).Select(x => x.Value.Value).ToList();
            // Passes null when "All" is checked or when nothing is checked. For example,
            // unchecking the last checked platform yields null rather than an empty list.
            _onChanged?.Invoke(Items[0].IsChecked || checkedPlatforms.Count == 0 ? null : checkedPlatforms);
        }

        /// <summary>
        /// 一个来源；Value 为 null 表示“全部”
        /// </summary>
        public class OperatorSourceItem : ViewModelBase
        {
            /// <summary>
            /// The owner's handler, called only when IsChecked really changes value.
            /// </summary>
            private readonly Action<OperatorSourceItem> _onChecked;
            private bool _isChecked;

            public OperatorSourceItem(int? value, string name, Action<OperatorSourceItem> onChecked)
            {
                Value = value;
                Name = name;
                _onChecked = onChecked;
            }

            public int? Value { get; }

            public string Name { get; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // The callback is gated on SetProperty reporting a change, so assigning the
                    // same value again does not notify the owner a second time.
                    if (SetProperty(ref _isChecked, value))
                    {
                        _onChecked?.Invoke(this);
                    }
                }
            }
        }
    }
}
