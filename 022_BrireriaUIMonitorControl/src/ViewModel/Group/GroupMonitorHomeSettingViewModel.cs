/*
 * Keeps the current group device range and pushes it to every card view model. A group selected in
 * the tree becomes all devices under it, and a multi-selection becomes the selected devices. Each
 * change goes to all cards through OnUpdateTreeDeviceModelList. The batch quick-config command
 * hands the range's online devices to an action that the view registers.
 */
using System.Windows.Input;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.QuickConfig;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Group
{
    /// <summary>
    /// 分组监控首页的卡片区：把分组内的设备交给各卡片；对分组内在线的设备批量快速配置
    /// </summary>
    public class GroupMonitorHomeSettingViewModel : UiDeviceSelectedViewModel
    {
        private List<AbsSettingViewModel> _settingViewModels = new List<AbsSettingViewModel>();
        /// <summary>
        /// This is the same list instance the cards receive. Each change replaces it with a new
        /// list rather than modifying it.
        /// </summary>
        private List<TreeDeviceItemModel> _devices = new List<TreeDeviceItemModel>();
        private Action<IReadOnlyList<DeviceModel>> _showBatchQuickConfigDialogAction;

        public GroupMonitorHomeSettingViewModel() : base(false)
        {
            BatchQuickConfigCommand = new DelegateCommand<object>(OnBatchQuickConfig);
        }

        public ICommand BatchQuickConfigCommand { get; }

        public void InitializeAllViewModels(List<ViewModelBase> viewModels)
        {
            // Replaces the card list and ignores other view model types. It sends the current
            // range at once, so cards added after a selection still get it.
            _settingViewModels = viewModels.OfType<AbsSettingViewModel>().ToList();
            foreach (var viewModel in _settingViewModels)
            {
                viewModel.OnUpdateTreeDeviceModelList(_devices);
            }
        }

        public void SetBatchQuickConfigDialogAction(Action<IReadOnlyList<DeviceModel>> showBatchQuickConfigDialogAction)
        {
            _showBatchQuickConfigDialogAction = showBatchQuickConfigDialogAction;
        }

        /// <summary>
        /// 批量快速配置弹窗的视图模型；没有设备时为 null
        /// </summary>
        public BatchQuickConfigViewModel CreateBatchQuickConfigViewModel(IReadOnlyList<DeviceModel> devices)
        {
            return devices == null || devices.Count == 0 ? null : new BatchQuickConfigViewModel(devices);
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Selecting a single device or nothing keeps the previous range.
            if (model != null && model.IsGroup)
            {
                UpdateDevices(GroupDeviceSelection.DevicesOf(model));
            }
        }

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            // A null list clears the range rather than leaving it as it was.
            UpdateDevices(treeDeviceModelList ?? new List<TreeDeviceItemModel>());
        }

        private void UpdateDevices(List<TreeDeviceItemModel> devices)
        {
            _devices = devices;
            foreach (var viewModel in _settingViewModels)
            {
                viewModel.OnUpdateTreeDeviceModelList(devices);
            }
        }

        private void OnBatchQuickConfig(object obj)
        {
            // Offline devices are left out. With none online, or with no action set, no dialog
            // opens.
            var devices = _devices.Where(x => x.Status == DeviceStatus.Online).Select(x => x.DeviceModel).ToList();
            if (devices.Count > 0)
            {
                _showBatchQuickConfigDialogAction?.Invoke(devices);
            }
        }
    }
}
