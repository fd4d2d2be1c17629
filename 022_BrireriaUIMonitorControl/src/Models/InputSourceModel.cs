/*
 * One selectable input source. IsChecked and IsLinked raise change notifications. IsLinked starts
 * true, so a source counts as connected until it is set otherwise.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 设备的一个视频输入源；IsInside 为播放器内部源，IsLinked 为外部源模组是否连接
    /// </summary>
    public class InputSourceModel : ViewModelBase
    {
        private bool _isChecked;
        private bool _isLinked = true;

        public int SourceNum { get; set; }

        public string SourceName { get; set; }

        public bool IsInside { get; set; }

        /// <summary>
        /// 是否当前源
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }

        public bool IsLinked
        {
            get => _isLinked;
            set => SetProperty(ref _isLinked, value);
        }
    }
}
