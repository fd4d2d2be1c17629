/*
 * Shows screenshots for whatever the tree selects. A single click goes through the base handler
 * and then replaces the device list with the device nodes under the selection. A multi-selection
 * releases the old device before showing the chosen ones.
 */
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Group;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 监控首页的设备截图：显示选中的设备（分组为分组内的设备，每页 9 台）。截图订阅设备的播放推送并广播
    /// DEVICE_PLAY_STATUS_CHANGED，节目卡片据此更新播放状态。
    /// </summary>
    public class MonitorHomeScreenShotViewModel : ScreenShotViewModel
    {
        /// <summary>
        /// The public constructor passes true for isSingle; the group subclass uses the protected
        /// one with false.
        /// </summary>
        public MonitorHomeScreenShotViewModel() : this(true)
        {
        }

        protected MonitorHomeScreenShotViewModel(bool isSingle) : base(isSingle)
        {
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            base.OnTreeItemSelectChanged(model);
            ShowDevices(GroupDeviceSelection.DevicesOf(model));
        }

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            // 与单选相同：先放下原来设备的缓存与推送订阅
            base.OnTreeItemSelectChanged(null);
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            ShowDevices(treeDeviceModelList ?? new List<TreeDeviceItemModel>());
        }

        private void ShowDevices(List<TreeDeviceItemModel> devices)
        {
            // Clears first, then fills the base _deviceModels list, recomputes the pages and
            // requests screenshots.
            Clear();
            _deviceModels.AddRange(devices.Select(x => x.DeviceModel));
            UpdatePageInfo();
            OnGetScreenShot();
        }
    }
}
