/*
 * Shared state and plumbing for the right-hand property panels. The host sets SelectWidget and
 * SelectWidgetContainer, and each SelectWidget assignment runs the subclass hook OnSetWidgetData
 * before it raises the change. Subclasses save through the single callback registered with
 * ResisterSaveCallBack. When an edit affects play time, they also report through
 * OnWidgetDurationChangedCallback. A callback that is still unset is skipped, so saving before
 * registration does nothing.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.ViewModel.RightProperty
{
    /// <summary>
    /// 右侧属性面板视图模型的基类：当前选中的窗口与控件、保存回调与时长变更回调
    /// </summary>
    public abstract class WidgetPropertyBaseViewModel : ViewModelBase
    {
        private WidgetData _selectWidget;
        private WidgetContainerData _selectWidgetContainer;
        private Action _saveCallBack;

        /// <summary>
        /// 当前选中的控件；每次赋值都按新数据刷新面板
        /// </summary>
        public WidgetData SelectWidget
        {
            get => _selectWidget;
            set
            {
                // There is no equality check, so assigning the same widget again still reloads the
                // panel. The field is written before OnSetWidgetData, so the hook and
                // GetCurrentTypeWidgets already see the new selection.
                _selectWidget = value;
                OnSetWidgetData(value);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// 控件所在窗口
        /// </summary>
        public WidgetContainerData SelectWidgetContainer
        {
            get => _selectWidgetContainer;
            set => SetProperty(ref _selectWidgetContainer, value);
        }

        private string _widgetOrderName;
        private bool _isSupportAspectRatioLock;
        /// <summary>
        /// The duration box starts visible and enabled until something sets these flags to false.
        /// </summary>
        private bool _isDurationVisible = true;
        private bool _isDurationEnabled = true;

        /// <summary>
        /// 面板标题：控件类型名加层序号
        /// </summary>
        public string WidgetOrderName
        {
            get => _widgetOrderName;
            set => SetProperty(ref _widgetOrderName, value);
        }

        /// <summary>
        /// 设备是否支持锁定宽高比
        /// </summary>
        public bool IsSupportAspectRatioLock
        {
            get => _isSupportAspectRatioLock;
            set => SetProperty(ref _isSupportAspectRatioLock, value);
        }

        /// <summary>
        /// 播放时长输入框是否显示
        /// </summary>
        public bool IsDurationVisible
        {
            get => _isDurationVisible;
            set => SetProperty(ref _isDurationVisible, value);
        }

        /// <summary>
        /// 播放时长输入框是否可用
        /// </summary>
        public bool IsDurationEnabled
        {
            get => _isDurationEnabled;
            set => SetProperty(ref _isDurationEnabled, value);
        }

        /// <summary>
        /// 是否 JT 节目
        /// </summary>
        public bool IsJt { get; set; }

        /// <summary>
        /// 触发节目实时检查
        /// </summary>
        public Action ProgramCheckAction { get; set; }

        /// <summary>
        /// 控件播放时长变更；参数表示是否需要重算页面时长
        /// </summary>
        public Action<bool> OnWidgetDurationChangedCallback { get; set; }

        /// <summary>
        /// Holds a single callback, so a second call replaces the first instead of adding to it.
        /// </summary>
        public void ResisterSaveCallBack(Action saveCallBack)
        {
            _saveCallBack = saveCallBack;
        }

        /// <summary>
        /// 保存节目数据
        /// </summary>
        protected void SaveWidgetData()
        {
            _saveCallBack?.Invoke();
        }

        /// <summary>
        /// 保存并通知页面时长变更；任一标志为 true 时要求重算页面时长
        /// </summary>
        /// <param name="isRefreshResourceSize">资源（文件大小等）有变化</param>
        /// <param name="recalculateInactive">控件播放时长有变化</param>
        protected void SaveWidgetDataWithDurationRecalculate(bool isRefreshResourceSize = false, bool recalculateInactive = false)
        {
            _saveCallBack?.Invoke();
            // The save runs first. The duration callback then receives true if either flag is set;
            // with both defaults it is still called, with false.
            OnWidgetDurationChangedCallback?.Invoke(isRefreshResourceSize || recalculateInactive);
        }

        public virtual void OnSetDeviceModel(DeviceModel deviceModel)
        {
        }

        protected virtual void OnSetWidgetData(WidgetData value)
        {
        }

        /// <summary>
        /// 画布上双击了该控件
        /// </summary>
        public virtual void OnWidgetDoubleClick()
        {
        }

        /// <summary>
        /// 当前窗口中与选中控件同类的控件
        /// </summary>
        protected virtual IEnumerable<WidgetData> GetCurrentTypeWidgets()
        {
            // Returns null instead of an empty sequence when no container is selected, so callers
            // must check before enumerating. The filter is lazy and reads SelectWidget only when
            // the sequence is enumerated.
            return SelectWidgetContainer?.Contents.Widgets.Where(x => x.Type == SelectWidget?.Type);
        }
    }
}
