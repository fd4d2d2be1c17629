/*
 * Holds the bindable state of an error-info card. It covers device alarms, program material
 * errors, the two entries and one alarm shown on the card, and two open flags for the detail
 * popups. The class derives no value from another: each property changes only when assigned.
 * SetProperty raises a change only when the new value differs.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.UI.MonitorControl.Models;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    /// <summary>
    /// 异常信息卡片（单台设备与分组共用）显示的数据：设备监控告警与当前节目的素材异常，
    /// 卡片上显示前两条节目异常、是否还有更多、第一条设备告警；两个悬浮详情框是否打开
    /// </summary>
    public class ErrorInfoViewModelBase : ViewModelBase
    {
        /// <summary>
        /// The two card entries and IsShowThirdAbnormal are separate properties, not computed from
        /// ProgramAbnormals, so they must be set together with the list to stay consistent.
        /// </summary>
        private ProgramAbnormalMode _firstAbnormal;
        private ProgramAbnormalMode _secondAbnormal;
        private bool _isShowThirdAbnormal;
        private MonitorInfo _firstMonitorInfo;
        private ProgramMode _selectProgrom;
        /// <summary>
        /// The two flags are independent, so both popups can be open at the same time unless the
        /// caller closes one.
        /// </summary>
        private bool _deviceIsOpen;
        private bool _programIsOpen;

        public ProgramAbnormalMode FirstAbnormal
        {
            get => _firstAbnormal;
            set => SetProperty(ref _firstAbnormal, value);
        }

        public ProgramAbnormalMode SecondAbnormal
        {
            get => _secondAbnormal;
            set => SetProperty(ref _secondAbnormal, value);
        }

        /// <summary>
        /// 节目异常多于两条
        /// </summary>
        public bool IsShowThirdAbnormal
        {
            get => _isShowThirdAbnormal;
            set => SetProperty(ref _isShowThirdAbnormal, value);
        }

        public MonitorInfo FirstMonitorInfo
        {
            get => _firstMonitorInfo;
            set => SetProperty(ref _firstMonitorInfo, value);
        }

        /// <summary>
        /// 当前播放（异常上报所属）的节目
        /// </summary>
        public ProgramMode SelectProgrom
        {
            get => _selectProgrom;
            set => SetProperty(ref _selectProgrom, value);
        }

        /// <summary>
        /// 设备告警详情框是否打开
        /// </summary>
        public bool DeviceIsOpen
        {
            get => _deviceIsOpen;
            set => SetProperty(ref _deviceIsOpen, value);
        }

        /// <summary>
        /// 节目异常详情框是否打开
        /// </summary>
        public bool ProgramIsOpen
        {
            get => _programIsOpen;
            set => SetProperty(ref _programIsOpen, value);
        }

        /// <summary>
        /// The collections are get-only, so bindings keep the same instance and contents change in
        /// place.
        /// </summary>
        public ObservableCollection<MonitorDeviceInfo> MonitorDeviceInfos { get; } = new ObservableCollection<MonitorDeviceInfo>();

        public ObservableCollection<ProgramAbnormalInfo> ProgramAbnormalInfos { get; } = new ObservableCollection<ProgramAbnormalInfo>();

        public ObservableCollection<ProgramAbnormalMode> ProgramAbnormals { get; } = new ObservableCollection<ProgramAbnormalMode>();
    }
}
