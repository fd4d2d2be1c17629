/*
 * Shares the current device between card and setting view models. OnTreeItemModelChanged takes
 * device nodes only, stores the node and its DeviceModel, then calls OnUpdateDeviceModel for
 * derived classes.
 */
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 监控首页各卡片与设置页的基类。选中项由所在页面通过 OnTreeItemModelChanged（单台设备）或
    /// OnUpdateTreeDeviceModelList（分组内的设备）交给它；选中设备时记下该设备并调用 OnUpdateDeviceModel，
    /// 选中分组等非设备项时保留原设备不动。
    /// </summary>
    public abstract class AbsSettingViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 当前设备
        /// </summary>
        protected DeviceModel aok;

        /// <summary>
        /// Passes false to the shared selected-device base constructor.
        /// </summary>
        protected AbsSettingViewModel() : base(false)
        {
        }

        /// <summary>
        /// 当前设备
        /// </summary>
        public DeviceModel CurrentDeviceModel
        {
            get => aok;
            set => SetProperty(ref aok, value);
        }

        /// <summary>
        /// 当前设备的树节点
        /// </summary>
        public TreeDeviceItemModel CurrentTreeItemModel { get; private set; }

        /// <summary>
        /// 选中的树节点变化
        /// </summary>
        public virtual void OnTreeItemModelChanged(TreeItemModel model)
        {
            // Groups, other nodes and null are ignored, so the previous device stays current.
            if (model is TreeDeviceItemModel treeDeviceItemModel)
            {
                CurrentTreeItemModel = treeDeviceItemModel;
                CurrentDeviceModel = treeDeviceItemModel.DeviceModel;
                // Called after both properties are set, so overrides can read them.
                OnUpdateDeviceModel(treeDeviceItemModel.DeviceModel);
            }
        }

        /// <summary>
        /// 分组内选中的设备列表变化
        /// </summary>
        public virtual void OnUpdateTreeDeviceModelList(List<TreeDeviceItemModel> treeDeviceModelList)
        {
        }

        /// <summary>
        /// 切换到了新的设备
        /// </summary>
        protected virtual void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
        }
    }
}
