/*
 * Hosts the monitor page shown when a group is selected. On load it binds the group router to
 * GroupFrame, registers three routes and opens the group monitor home. On unload it empties the
 * frame and resets the router, so each later load sets up a new router.
 */
using System.Windows;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

namespace Brireria.UI.MonitorControl.View.Group
{
    /// <summary>
    /// 选中分组时的“监控”页：Frame 为分组路由，首页为分组监控首页，卡片可进入设备日志与分组卡片详情
    /// </summary>
    public partial class GroupMainControlPage : LifecyclePage
    {
        public GroupMainControlPage()
        {
            InitializeComponent();
        }

        protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The router has to be initialized on GroupFrame first, because
            // ScreenSelectedGroupRouter is read on the next line.
            RouterManager.Instance.InitScreenSelectedGroupRouter(GroupFrame);
            var router = RouterManager.Instance.ScreenSelectedGroupRouter;
            router.RegisterRoute(ScreenSelectedGroupRouterName.DeviceTypeView, typeof(GroupMonitorHomeView));
            router.RegisterRoute(ScreenSelectedGroupRouterName.DeviceOperationLogGroup, typeof(DeviceOperationLogGroupView));
            router.RegisterRoute(ScreenSelectedGroupRouterName.MonitorControlHomeGroupSettingDetails, typeof(GroupMonitorHomeSettingDetailsView));
            router.SetHomeRoute(ScreenSelectedGroupRouterName.DeviceTypeView, true);
            base.OnPage_Loaded(sender, e);
        }

        protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
        {
            // On unload the base handler runs first, then the frame is emptied before the router
            // is reset.
            base.OnPage_UnLoaded(sender, e);
            GroupFrame.Content = null;
            RouterManager.Instance.ResetScreenSelectedGroupRouter();
        }
    }
}
