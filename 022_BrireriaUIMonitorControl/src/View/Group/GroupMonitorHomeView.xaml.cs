/*
 * Group monitor home page that creates its own view model, passes the embedded program view's view
 * model to it for status counting, and binds the settings router to PageFrame while the page is
 * loaded.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.View.Home;
using Brireria.UI.MonitorControl.ViewModel.Group;
using Brireria.UI.MonitorControl.ViewModel.Home;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.Group
{
    /// <summary>
    /// 群组监播主页 (GroupMonitorHomeView)
    /// 包含 MonitorHomeProgramView 与设置页导航框架 PageFrame
    /// </summary>
    public partial class GroupMonitorHomeView : LifecyclePage
    {
        public GroupMonitorHomeView()
        {
            InitializeComponent();
            DataContext = new GroupMonitorHomeViewModel();
        }

        protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            // 注册 PageFrame 导航
            RouterManager.Instance.InitGroupMonitorHomeSettingRouter(PageFrame);
            
            // The router is bound to PageFrame before base load runs and is reset only after base
            // unload has finished.
            base.OnPage_Loaded(sender, e);

            // 获取 ViewModel 和子视图
            if (DataContext is GroupMonitorHomeViewModel viewModel)
            {
                // 将子视图的 ViewModel 传递给 ViewModel 用于状态统计
                if (HomeProgramView.DataContext is MonitorHomeProgramViewModel homeProgramViewModel)
                {
                    // If HomeProgramView's DataContext is not a MonitorHomeProgramViewModel, the
                    // property is left unchanged.
                    viewModel.HomeProgramViewModel = homeProgramViewModel;
                }
            }
        }

        protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
        {
            // 与加载对称：清理子视图 ViewModel 引用
            if (DataContext is GroupMonitorHomeViewModel viewModel)
            {
                // Mirrors load: the page view model's HomeProgramViewModel and the page shown in
                // the frame are both dropped before base unload.
                viewModel.HomeProgramViewModel = null;
            }
            PageFrame.Content = null;

            base.OnPage_UnLoaded(sender, e);

            // 注销 PageFrame 导航
            RouterManager.Instance.ResetGroupMonitorHomeSettingRouter();
        }
    }
}
