/*
 * Connects the log view model to the page lifecycle and to the device tree. Navigation parameters
 * set group mode and the tab. Tree selection events then feed either a single selected device or,
 * in group mode, the list of devices offered for selection.
 */
using System.Collections.ObjectModel;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.DeviceOperationLog;
using Brireria.UI.MonitorControl.ViewModel.Group;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 设备日志页（选项卡 0 告警记录、1 运行记录），日志本身由 BaseViewModel 加载。
    /// 导航参数 index 为打开的选项卡；isGroup 为 true 时从分组进入，可在分组内的设备中选择（默认第一台），
    /// 否则显示设备树选中的设备。
    /// </summary>
    public class DeviceOperationLogGroupViewModel : UiDeviceSelectedViewModel, IRouterViewModelLifecycle
    {
        public DeviceOperationLogGroupViewModel() : base(false)
        {
        }

        public DeviceOperationLogBaseViewModel BaseViewModel { get; } = new DeviceOperationLogBaseViewModel();

        public override void OnLoaded()
        {
            // Loads the inner log view model before the base class; OnUnLoad runs the same two
            // calls in reverse order.
            BaseViewModel.OnLoaded();
            base.OnLoaded();
        }

        public override void OnUnLoad()
        {
            base.OnUnLoad();
            BaseViewModel.OnUnLoad();
        }

        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            // Group mode needs a boxed bool true; a null parameter, a missing key or any other
            // value means device-tree mode.
            BaseViewModel.IsGroup = parameter != null && parameter.TryGetValue("isGroup", out var isGroup) && isGroup is true;
            // An index that is not an int leaves the tab as it was.
            if (parameter != null && parameter.TryGetValue("index", out var index) && index is int tabIndex)
            {
                BaseViewModel.SelectedTabIndex = tabIndex;
            }
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // In device-tree mode only device nodes change the selection, and clicking a group
            // node keeps the last device.
            if (!BaseViewModel.IsGroup)
            {
                if (model is TreeDeviceItemModel device)
                {
                    BaseViewModel.SelectDeviceModel = device;
                }
            }
            else if (model != null && model.IsGroup)
            {
                // In group mode only group nodes replace the device list, and selecting a plain
                // device node is ignored.
                ShowDevices(GroupDeviceSelection.DevicesOf(model));
            }
        }

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            if (BaseViewModel.IsGroup)
            {
                // A null list becomes an empty one, which clears the selection through
                // ShowDevices.
                ShowDevices(treeDeviceModelList ?? new List<TreeDeviceItemModel>());
            }
        }

        /// <summary>
        /// 可选设备换成 devices；原来选中的设备不在其中时选第一台
        /// </summary>
        private void ShowDevices(List<TreeDeviceItemModel> devices)
        {
            BaseViewModel.DeviceList = new ObservableCollection<TreeDeviceItemModel>(devices);
            // Example: with the list [A, B], a selected B stays B, a selected C becomes A, and an
            // empty list sets the selection to null.
            if (!devices.Contains(BaseViewModel.SelectDeviceModel))
            {
                BaseViewModel.SelectDeviceModel = devices.FirstOrDefault();
            }
        }

        public void OnPageShow()
        {
        }

        public void OnPageHide()
        {
        }

        /// <summary>
        /// The page never blocks navigating away, and the other lifecycle hooks do nothing.
        /// </summary>
        public bool CanNavigatedAway() => true;

        public void OnNavigatedAway()
        {
        }
    }
}
