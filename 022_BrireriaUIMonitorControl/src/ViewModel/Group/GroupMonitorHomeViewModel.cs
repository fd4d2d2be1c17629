/*
 * Backs the group home page. On load it registers the group settings view as the home route of
 * MonitorHomeSettingRouter. It also tracks the group device range for the program card. The range
 * comes from a selected group or a multi-selection, and it is pushed to HomeProgramViewModel
 * whenever either the range or the card changes.
 */
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.View.Group;
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.ViewModel.Group
{
    /// <summary>
    /// 分组监控首页：节目卡片与卡片区（设置路由，首页为分组卡片区）；把分组内的设备交给节目卡片
    /// </summary>
    public class GroupMonitorHomeViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Null until the first selection, so a card set earlier receives no list.
        /// </summary>
        private List<TreeDeviceItemModel> _devices;

        public GroupMonitorHomeViewModel() : base(false)
        {
        }

        private AbsSettingViewModel _homeProgramViewModel;

        /// <summary>
        /// 节目卡片；设置时交给它当前的设备范围
        /// </summary>
        public AbsSettingViewModel HomeProgramViewModel
        {
            get => _homeProgramViewModel;
            set
            {
                _homeProgramViewModel = value;
                if (value != null && _devices != null)
                {
                    value.OnUpdateTreeDeviceModelList(_devices);
                }
            }
        }

        public override void OnLoaded()
        {
            base.OnLoaded();
            var router = RouterManager.Instance.MonitorHomeSettingRouter;
            if (router != null)
            {
                router.RegisterRoute(MonitorHomeSettingRouterName.GroupMonitorHomeSetting, typeof(GroupMonitorHomeSettingView));
                // Both registration steps are skipped when the router is null.
                router.SetHomeRoute(MonitorHomeSettingRouterName.GroupMonitorHomeSetting, true);
            }
        }

        /// <summary>
        /// Selecting a single device or nothing keeps the previous range.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (model != null && model.IsGroup)
            {
                UpdateDevices(GroupDeviceSelection.DevicesOf(model));
            }
        }

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            // A null list becomes an empty range.
            UpdateDevices(treeDeviceModelList ?? new List<TreeDeviceItemModel>());
        }

        private void UpdateDevices(List<TreeDeviceItemModel> devices)
        {
            _devices = devices;
            HomeProgramViewModel?.OnUpdateTreeDeviceModelList(devices);
        }
    }
}
