/*
 * Base for group home cards. It turns each device range pushed by the page into a list of
 * DeviceModel for OnUpdateDeviceModelList. The More command opens the group details page with the
 * card's view type.
 */
using System.Windows.Input;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Group.SettingItem
{
    /// <summary>
    /// 分组监控首页的一张卡片：分组内选中的设备列表变化时调用 OnUpdateDeviceModelList；“更多”进入分组详情页
    /// </summary>
    public abstract class AbsGroupSettingItemViewModel : AbsSettingViewModel
    {
        private string _title;
        private bool _isLoading;

        protected AbsGroupSettingItemViewModel()
        {
            MoreClickCommand = new DelegateCommand<object>(OnMoreClickAction);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public ICommand MoreClickCommand { get; }

        public override void OnUpdateTreeDeviceModelList(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            base.OnUpdateTreeDeviceModelList(treeDeviceModelList);
            // A null range reaches OnUpdateDeviceModelList as null, not as an empty list.
            OnUpdateDeviceModelList(treeDeviceModelList?.Select(x => x.DeviceModel).ToList());
        }

        /// <summary>
        /// 分组内的设备列表变化
        /// </summary>
        protected virtual void OnUpdateDeviceModelList(List<DeviceModel> deviceModelList)
        {
        }

        /// <summary>
        /// Read on each More click to fill the details page's view type parameter.
        /// </summary>
        protected abstract GroupMonitorHomeSettingDetailsViewType GetDetailsPageViewType();

        protected virtual void OnMoreClickAction(object obj)
        {
            // Only the view type is passed; nothing happens when the router is null.
            RouterManager.Instance.ScreenSelectedGroupRouter?.NavigateTo(ScreenSelectedGroupRouterName.MonitorControlHomeGroupSettingDetails,
                new Dictionary<string, object> { { MonitorHomeSettingRouterName.ViewTypeParameter, GetDetailsPageViewType() } });
        }
    }
}
