/*
 * Backs the group details page. OnNavigatedTo reads the tab index and view type from the
 * navigation parameters. The embedded DeviceLog view model follows the page's load, unload and
 * navigation calls. Back returns through ScreenSelectedGroupRouter.
 */
using System.Windows.Input;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Group
{
    /// <summary>
    /// 分组监控首页卡片的详情页：记下导航参数中的详情类型与页签（index），返回上一页。
    /// 分组异常卡片带 isGroup、index 打开它，页面显示分组内设备的日志（DeviceLog，与设备日志页同样取这两个参数）。
    /// </summary>
    public class GroupMonitorHomeSettingDetailsViewModel : LifecycleViewModelBase, IRouterViewModelLifecycle
    {
        private int _selectedIndex;
        private GroupMonitorHomeSettingDetailsViewType _viewType;

        public GroupMonitorHomeSettingDetailsViewModel()
        {
            // Does nothing when the router is null.
            BackCommand = new DelegateCommand<object>(_ => RouterManager.Instance.ScreenSelectedGroupRouter?.GoBack());
        }

        public ICommand BackCommand { get; }

        /// <summary>
        /// Created once with this view model and receives every lifecycle call the page gets.
        /// </summary>
        public DeviceOperationLogGroupViewModel DeviceLog { get; } = new DeviceOperationLogGroupViewModel();

        public override void OnLoaded()
        {
            base.OnLoaded();
            DeviceLog.OnLoaded();
        }

        public override void OnUnLoad()
        {
            base.OnUnLoad();
            DeviceLog.OnUnLoad();
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set => SetProperty(ref _selectedIndex, value);
        }

        public GroupMonitorHomeSettingDetailsViewType ViewType
        {
            get => _viewType;
            set => SetProperty(ref _viewType, value);
        }

        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            // DeviceLog gets the parameters first, even when they are null.
            DeviceLog.OnNavigatedTo(parameter);
            if (parameter == null)
            {
                return;
            }

            if (parameter.TryGetValue("index", out var index))
            {
                // Convert.ToInt32 accepts a boxed int or a numeric string; other text throws.
                SelectedIndex = Convert.ToInt32(index);
            }

            // A missing value, or one of another type, leaves ViewType unchanged. Its initial
            // value is GroupScreenState, the enum's zero value.
            if (parameter.TryGetValue(Home.MonitorHomeSettingRouterName.ViewTypeParameter, out var viewType) && viewType is GroupMonitorHomeSettingDetailsViewType type)
            {
                ViewType = type;
            }
        }

        public void OnPageShow()
        {
        }

        public void OnPageHide()
        {
        }

        /// <summary>
        /// Navigation away is never blocked.
        /// </summary>
        public bool CanNavigatedAway() => true;

        public void OnNavigatedAway()
        {
        }
    }
}
