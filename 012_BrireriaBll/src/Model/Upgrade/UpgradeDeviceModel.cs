/*
 * Backs one device row of the upgrade list for binding: the device, its target package, upgrade
 * state, progress, failure text, selection and search visibility. Each settable property raises
 * change notification through SetProperty. The read-only device-derived properties are
 * re-announced when DeviceModel is replaced. The package info is fixed at construction, while
 * PackageId and ExecutingPkgInfo tie the row to a local package session.
 */
using Brireria.Base.Uitls.Models;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 升级列表中的一台设备：设备、升级包、升级状态与进度
    /// </summary>
    public class UpgradeDeviceModel : ViewModelBase
    {
        private DeviceModel _deviceModel;
        private UpgradeState _upgradeState;
        private int _progress;
        private string _upgradeFailedText;
        private bool _isSelected;
        /// <summary>
        /// Rows start visible, so an unfiltered list shows every device.
        /// </summary>
        private bool _isVisibility = true;

        public UpgradeDeviceModel(DeviceModel deviceModel, UpgradePackageInfo upgradePackageInfo)
        {
            _deviceModel = deviceModel;
            UpgradePackageInfo = upgradePackageInfo;
        }

        public DeviceModel DeviceModel
        {
            get => _deviceModel;
            set
            {
                // SetProperty returns true only when the value changed. The five computed
                // properties below read through DeviceModel, so they need their own notifications
                // here; without them, bound views would keep showing the old device's values.
                if (SetProperty(ref _deviceModel, value))
                {
                    RaisePropertyChanged(nameof(Status));
                    RaisePropertyChanged(nameof(AliasName));
                    RaisePropertyChanged(nameof(ProductName));
                    RaisePropertyChanged(nameof(TerminalMainVersion));
                    RaisePropertyChanged(nameof(SystemVersion));
                }
            }
        }

        public UpgradePackageInfo UpgradePackageInfo { get; }

        /// <summary>
        /// 所属本地升级会话
        /// </summary>
        public string PackageId { get; set; }

        /// <summary>
        /// 开始升级时使用的本地升级包（会话换包后正在升级的设备仍用它）
        /// </summary>
        public PkgVersionInfoModel ExecutingPkgInfo { get; set; }

        public bool IsNeedUpgradeTransitionalVersion { get; set; }

        public CheckIsCanUpgradeResult CheckIsCanUpgradeResult { get; set; }

        public UpgradeState UpgradeState
        {
            get => _upgradeState;
            set => SetProperty(ref _upgradeState, value);
        }

        /// <summary>
        /// 0-100
        /// </summary>
        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public string UpgradeFailedText
        {
            get => _upgradeFailedText;
            set => SetProperty(ref _upgradeFailedText, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// 搜索过滤后是否显示
        /// </summary>
        public bool IsVisibility
        {
            get => _isVisibility;
            set => SetProperty(ref _isVisibility, value);
        }

        /// <summary>
        /// Falls back to NotVisible when no device is attached; the string properties below fall
        /// back to empty strings, also when Version is null.
        /// </summary>
        public DeviceStatus Status => DeviceModel?.Status ?? DeviceStatus.NotVisible;

        public string AliasName => DeviceModel?.AliasName ?? string.Empty;

        public string ProductName => DeviceModel?.ProductName ?? string.Empty;

        public string TerminalMainVersion => DeviceModel?.Version?.TerminalMainVersion ?? string.Empty;

        public string SystemVersion => DeviceModel?.Version?.SystemVersion ?? string.Empty;
    }
}
