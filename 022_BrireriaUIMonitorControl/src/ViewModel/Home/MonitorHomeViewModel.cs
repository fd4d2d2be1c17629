/*
 * Holds the device-monitoring home page. It passes each tree selection to the program card held in
 * HomeProgramViewModel. It also opens the quick-config window for a device. The host sets
 * HomeProgramViewModel and ShowQuickConfigDialogAction; this class only forwards to them.
 */
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.View.QuickConfig;
using Brireria.UI.MonitorControl.ViewModel.QuickConfig;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 单台设备监控首页：节目卡片与卡片区（设置路由）；把选中的设备交给节目卡片，打开快速配置窗口
    /// </summary>
    public class MonitorHomeViewModel : UiDeviceSelectedViewModel
    {
        public MonitorHomeViewModel() : base(false)
        {
        }

        /// <summary>
        /// 节目卡片
        /// </summary>
        public AbsSettingViewModel HomeProgramViewModel { get; set; }

        /// <summary>
        /// 卡片区请求打开快速配置时调用
        /// </summary>
        public Action<DeviceModel> ShowQuickConfigDialogAction { get; set; }

        /// <summary>
        /// 打开设备的快速配置窗口（模态）
        /// </summary>
        public void ShowQuickConfigDialog(DeviceModel device)
        {
            // A null device opens no window.
            if (device == null)
            {
                return;
            }

            var viewModel = new QuickConfigViewModel(device);
            var dialog = new QuickConfigDialog { DataContext = viewModel };
            // The view model signals it is finished through CloseDialog, and that handler closes
            // the window. ShowDialog blocks until it is closed.
            viewModel.CloseDialog += (_, _) => dialog.Close();
            dialog.ShowDialog();
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Without a program card, selection changes are ignored.
            HomeProgramViewModel?.OnTreeItemModelChanged(model);
        }
    }
}
