/*
 * Hosts a single device's monitor page. Loading binds the monitor router to MonitorFrame,
 * registers the home, log and screen-config routes and opens the home. Unloading clears the frame
 * and resets the router, so the next load starts with a new router.
 */
using System.Windows;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.View.LEDScreen;
using Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView;

namespace Brireria.UI.MonitorControl.View
{
    /// <summary>
    /// 设备的“监控”页：Frame 为监控路由，首页为单台设备的监控首页，卡片可进入设备日志（告警与运行记录），首页可进入屏幕配置
    /// </summary>
    public partial class MainControlPage : LifecyclePage
    {
        /// <summary>
        /// A local name for the home route; the other routes use MonitorRouterName values.
        /// </summary>
        private const string MonitorHomeRoute = "MonitorHome";

        public MainControlPage()
        {
            InitializeComponent();
        }

        protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            RouterManager.Instance.InitMonitorRouter(MonitorFrame);
            var router = RouterManager.Instance.MonitorRouter;
            router.RegisterRoute(MonitorHomeRoute, typeof(MonitorHomeView));
            router.RegisterRoute(MonitorRouterName.DeviceOperationLogGroup, typeof(DeviceOperationLogGroupView));
            // 告警记录入口打开同一日志页（index 0 为告警记录）
            router.RegisterRoute(MonitorRouterName.MonitorLog, typeof(DeviceOperationLogGroupView));
            // 屏幕配置（须先高级登录），返回时回到监控首页
            router.RegisterRoute(MonitorRouterName.LEDScreenConfig, typeof(LEDScreenConfigView));
            // The home route is set only after every route it could lead to has been registered.
            router.SetHomeRoute(MonitorHomeRoute, true);
            base.OnPage_Loaded(sender, e);
        }

        protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnPage_UnLoaded(sender, e);
            MonitorFrame.Content = null;
            RouterManager.Instance.ResetMonitorRouter();
        }
    }
}
