/*
 * Progress snapshot for export and import. Percentage uses integer division, so item 2 of 3 gives
 * 200/3 = 66, and a completed report shows 100.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Bll.Device.QuickConfig.Models
{
    /// <summary>
    /// 快速配置导出/导入进度：第 CurrentIndex 项（从 1 起）共 TotalCount 项
    /// </summary>
    public class ConfigProgressInfo : ViewModelBase
    {
        public int TotalCount { get; set; }

        public int CurrentIndex { get; set; }

        public bool IsCompleted { get; set; }

        /// <summary>
        /// 完成为 100，否则按已开始的项数计
        /// </summary>
        public int Percentage => IsCompleted ? 100 : TotalCount <= 0 ? 0 : Math.Clamp(CurrentIndex * 100 / TotalCount, 0, 100);

        public string ProgressText => $"{CurrentIndex}/{TotalCount}";

        /// <summary>
        /// The count properties have plain setters that raise no notification, so call this after
        /// changing them to refresh ProgressText.
        /// </summary>
        public void RaiseProgressTextChanged()
        {
            RaisePropertyChanged(nameof(ProgressText));
        }
    }
}
