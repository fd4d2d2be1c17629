/*
 * Sends each device-tree selection to every card registered through InitializeAllViewModels. It
 * also runs the header's quick-config and screen-config commands. Quick config calls an action
 * that the host supplies through SetQuickConfigDialogAction, with the selected device. Screen
 * config navigates the monitor router, and only after a high-level login.
 */
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.ViewModel;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 单台设备监控首页的卡片区：把选中的设备交给各卡片，打开当前设备的快速配置与屏幕配置
    /// </summary>
    public class MonitorHomeSettingViewModel : UiDeviceSelectedViewModel
    {
        private List<AbsSettingViewModel> _settingViewModels = new List<AbsSettingViewModel>();
        private Action<DeviceModel> _showQuickConfigDialogAction;

        public MonitorHomeSettingViewModel() : base(false)
        {
            QuickConfigCommand = new DelegateCommand<object>(OnQuickConfig);
            ScreenConfigCommand = new DelegateCommand<object>(OnScreenConfig);
        }

        /// <summary>
        /// 打开快速配置（导出/导入）
        /// </summary>
        public ICommand QuickConfigCommand { get; }

        /// <summary>
        /// 打开屏幕配置（监控路由）；屏幕配置页要求高级登录，未高级登录时不打开
        /// </summary>
        public ICommand ScreenConfigCommand { get; }

        /// <summary>
        /// 页面中的全部卡片视图模型；已有选中设备时立即交给卡片
        /// </summary>
        public void InitializeAllViewModels(List<ViewModelBase> viewModels)
        {
            // Entries that are not AbsSettingViewModel are dropped. The current selection is
            // replayed, so cards registered after a device was chosen still receive it.
            _settingViewModels = viewModels.OfType<AbsSettingViewModel>().ToList();
            if (SelectedTreeItemModel != null)
            {
                OnTreeItemSelectChanged(SelectedTreeItemModel);
            }
        }

        public void SetQuickConfigDialogAction(Action<DeviceModel> showQuickConfigDialogAction)
        {
            _showQuickConfigDialogAction = showQuickConfigDialogAction;
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Every card gets the same model, null included, in list order.
            foreach (var viewModel in _settingViewModels)
            {
                viewModel.OnTreeItemModelChanged(model);
            }
        }

        private void OnQuickConfig(object obj)
        {
            // Nothing opens unless a device is selected and SetQuickConfigDialogAction has
            // supplied an action.
            var device = SelectedTreeItemModel?.DeviceModel;
            if (device != null)
            {
                _showQuickConfigDialogAction?.Invoke(device);
            }
        }

        private void OnScreenConfig(object obj)
        {
            // Without a high-level login the command does nothing; no message is shown here.
            if (CommonAppConfig.IsHighLevelLogin)
            {
                RouterManager.Instance.MonitorRouter?.NavigateTo(MonitorRouterName.LEDScreenConfig);
            }
        }
    }
}
