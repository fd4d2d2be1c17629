/*
 * Coordinates the tabbed settings pages. The selected tab index picks one page view model, which
 * becomes the target of read back and apply and the only page told about a newly selected device.
 * Switching tabs detaches the old page's callback before attaching the new one, through which a
 * page can hide either button. IsBusy guards both commands, and Restart reboots the device held by
 * the shared PlayControlService.
 */
using System.Windows.Input;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Controls.ViewModel
{
    /// <summary>
    /// 终端控制“设置”页：各设置页（画面、节目、关于屏幕、网络、多屏拼接、外设、重启）放在选项卡里。
    /// 选中的设备交给当前选项卡的设置页；回读/应用作用于当前选项卡，按钮是否显示由设置页通过 MonitorHomeSettingUpdateInfo 决定。
    /// </summary>
    public class SettingsViewModel : UiDeviceSelectedViewModel
    {
        private readonly IReadOnlyList<AbsSettingControlViewModel> _settings;
        /// <summary>
        /// The last selected device, kept so a page shown later still receives it.
        /// </summary>
        private TreeItemModel _treeItemModel;
        private AbsSettingControlViewModel _currentSetting;
        /// <summary>
        /// Starts at -1 so the constructor's assignment of 0 counts as a change and runs the
        /// setter's wiring for the first tab.
        /// </summary>
        private int _selectedIndex = -1;
        private bool _isShowApplyBtn = true;
        private bool _isShowReadBackBtn = true;
        private bool _isBusy;

        /// <param name="settings">各选项卡的设置页，按选项卡顺序；不是设置页的选项卡（重启）为 null</param>
        public SettingsViewModel(IReadOnlyList<AbsSettingControlViewModel> settings) : base(false)
        {
            _settings = settings;
            SelectedIndex = 0;
        }

        /// <summary>
        /// 当前选项卡
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Re-selecting the current tab does nothing, so its page is not notified again.
                if (!SetProperty(ref _selectedIndex, value))
                {
                    return;
                }

                // Detaching first means a page that is no longer shown cannot change the buttons.
                _currentSetting?.SetOnUpdateParentHandle(null);
                // An out-of-range index, e.g. -1 when no tab is selected, leaves no current page.
                _currentSetting = value >= 0 && value < _settings.Count ? _settings[value] : null;
                // Each page starts with both buttons shown; the page itself hides what it does not support.
                IsShowApplyBtn = _currentSetting != null;
                IsShowReadBackBtn = _currentSetting != null;
                _currentSetting?.SetOnUpdateParentHandle(OnUpdateSetting);
                // A page gets no device call before any device has been selected.
                if (_currentSetting != null && _treeItemModel != null)
                {
                    _currentSetting.OnTreeItemModelChanged(_treeItemModel);
                }
            }
        }

        public bool IsShowApplyBtn
        {
            get => _isShowApplyBtn;
            set => SetProperty(ref _isShowApplyBtn, value);
        }

        public bool IsShowReadBackBtn
        {
            get => _isShowReadBackBtn;
            set => SetProperty(ref _isShowReadBackBtn, value);
        }

        /// <summary>
        /// 回读或应用进行中
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Returns at once when there is no page or while another read back or apply runs; the
        /// finally block clears IsBusy even if the page throws.
        /// </summary>
        public ICommand ReadBackCommand => new DelegateCommand<object>(async _ =>
        {
            if (_currentSetting == null || IsBusy) return;
            IsBusy = true;
            try
            {
                await _currentSetting.OnReadBack();
            }
            finally
            {
                IsBusy = false;
            }
        });

        /// <summary>
        /// Shares IsBusy with read back, so neither starts while the other is running.
        /// </summary>
        public ICommand ApplyCommand => new DelegateCommand<object>(async _ =>
        {
            if (_currentSetting == null || IsBusy) return;
            IsBusy = true;
            try
            {
                await _currentSetting.OnApply();
            }
            finally
            {
                IsBusy = false;
            }
        });

        /// <summary>
        /// 选中设备变化：先交给共用的设备服务，再交给当前选项卡的设置页（其余设置页在切换到时再拿到设备）
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            _treeItemModel = model;
            MonitorHomeSettingDetailsViewModel.SetServicesDeviceModel(model);
            _currentSetting?.OnTreeItemModelChanged(model);
        }

        /// <summary>
        /// 重启选项卡：经设置页共用的设备服务重启选中的设备；设备接受后记为重启中（设备重新搜到或登录上后清除）
        /// </summary>
        public void Restart()
        {
            // Captured before the asynchronous reboot, so the callback marks the device that was
            // asked to reboot even if the service's device changes meanwhile.
            var device = PlayControlService.Instance.DeviceModel;
            PlayControlService.Instance.Reboot(result =>
            {
                if (result.IsSuccess)
                {
                    // Only a successful result marks the device; a failure shows a warning
                    // instead.
                    DeviceManager.Instance.UpdateDeviceAction(device.Sn, DeviceAction.Reboot);
                    return;
                }

                ShowRestartFailed();
            });
        }

        private static void ShowRestartFailed()
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_Operation_Failed"), ResultType.Warn);
        }

        private void OnUpdateSetting(MonitorHomeSettingUpdateInfo info)
        {
            if (info == null) return;
            // Only values that are set are applied. For example, an info carrying only
            // IsShowApplyBtn = false hides Apply and leaves Read back unchanged.
            if (info.IsShowApplyBtn.HasValue) IsShowApplyBtn = info.IsShowApplyBtn.Value;
            if (info.IsShowReadBackBtn.HasValue) IsShowReadBackBtn = info.IsShowReadBackBtn.Value;
        }
    }
}
