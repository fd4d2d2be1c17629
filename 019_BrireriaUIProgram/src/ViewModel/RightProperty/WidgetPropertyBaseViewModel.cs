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
        /// 保存并通知页面时长重算
        /// </summary>
        protected void SaveWidgetDataWithDurationRecalculate(bool recalculate)
        {
            _saveCallBack?.Invoke();
            OnWidgetDurationChangedCallback?.Invoke(recalculate);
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
            return SelectWidgetContainer?.Contents.Widgets.Where(x => x.Type == SelectWidget?.Type);
        }
    }
}
