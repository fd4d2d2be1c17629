/*
 * Single-device monitor home page. It creates its own MonitorHomeViewModel and binds the settings
 * router to PageFrame on load. The program card's view model is attached to the page view model
 * before the base load runs and is detached on unload. The frame and the router are also cleared
 * on unload.
 */
using System.Windows;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.View.Home;
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.View
{
    /// <summary>
    /// 单台设备监控首页：节目卡片，以及设置路由的 Frame（首页为卡片区，卡片进入详情页）
    /// </summary>
    public partial class MonitorHomeView : LifecyclePage
    {
        public MonitorHomeView()
        {
            InitializeComponent();
            // Created once per page instance, so the same view model is kept across unload and
            // load of this page.
            DataContext = new MonitorHomeViewModel();
        }

        protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            RouterManager.Instance.InitGroupMonitorHomeSettingRouter(PageFrame);
            var router = RouterManager.Instance.MonitorHomeSettingRouter;
            router.RegisterRoute(MonitorHomeSettingRouterName.MonitorHomeSetting, typeof(MonitorHomeSettingView));
            router.RegisterRoute(MonitorHomeSettingRouterName.MonitorHomeSettingDetails, typeof(MonitorHomeSettingDetailsView));
            router.SetHomeRoute(MonitorHomeSettingRouterName.MonitorHomeSetting, true);

            // The program card is handed over first, so the selection the base replays on load reaches it.
            if (DataContext is MonitorHomeViewModel viewModel)
            {
                // Null when the card's DataContext is not an AbsSettingViewModel.
                viewModel.HomeProgramViewModel = HomeProgramView.DataContext as AbsSettingViewModel;
            }

            base.OnPage_Loaded(sender, e);
        }

        protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MonitorHomeViewModel viewModel)
            {
                // Detached so the page view model no longer refers to the card while the page is
                // unloaded.
                viewModel.HomeProgramViewModel = null;
            }

            // The frame is cleared before the base unload, and the router is reset after it.
            PageFrame.Content = null;
            base.OnPage_UnLoaded(sender, e);
            RouterManager.Instance.ResetGroupMonitorHomeSettingRouter();
        }
    }
}
