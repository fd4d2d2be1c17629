/*
 * Shows the device tree and the work-shell frame, and rebuilds the tree's view model whenever the
 * application work mode changes. The constructor creates the first view model for the current
 * mode. Loaded subscribes to the mode event and registers the frame's routes once, and Unloaded
 * unsubscribes. A mode change unloads the old view model, then creates and loads one for the new
 * mode on DeviceTree.DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Common.Component;
using Brireria.UI.Device.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Device.ViewModel.List;
using Brireria.UI.Device.ViewModel.list;
using Config;
using Config.Models;
using Brireria.UI.Toolsmenu.View;

namespace Main.View
{
    /// <summary>
    /// 主页：左侧设备树，右侧设备工作区。设备树的视图模型随工作模式切换（演示模式用演示设备列表）
    /// </summary>
    public partial class MainPage : Page
    {
        private bool _isWorkShellRouted;

        public MainPage()
        {
            InitializeComponent();
            // Set before the tree is loaded, so the tree's own Loaded hands OnLoaded to it.
            CreateDeviceListViewModel(CommonAppConfig.AppCurrentWorkModel).LoadForWorkModelSwitch();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single handler when the page is loaded again after
            // navigating back.
            CommonAppConfig.AppWorkModelChanged -= OnAppWorkModelChanged;
            CommonAppConfig.AppWorkModelChanged += OnAppWorkModelChanged;
            // The work shell frame is the main page's content area. Its router is set up once per
            // page, so coming back from another main-window page keeps the shown work shell.
            if (!_isWorkShellRouted)
            {
                _isWorkShellRouted = true;
                RouterManager.Instance.InitMainBasePageRouter(WorkShellFrame);
                var router = RouterManager.Instance.MainBasePageRouter;
                // 设备工作区（调试工具页的 RevertMain 回到这里）
                router.RegisterRoute(MainBasePageRouterName.SettingPage, typeof(ScreenControls));
                // 开发者选项与日志入口都打开调试工具页（日志文件在其选项卡中）
                router.RegisterRoute(MainBasePageRouterName.DeveloperOptionsPage, typeof(DebugToolsView));
                router.RegisterRoute(MainBasePageRouterName.LogFileView, typeof(DebugToolsView));
                router.RegisterRoute(MainBasePageRouterName.LogPage, typeof(DebugToolsView));
                router.SetHomeRoute(MainBasePageRouterName.SettingPage, false);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            CommonAppConfig.AppWorkModelChanged -= OnAppWorkModelChanged;
        }

        /// <summary>
        /// 切换工作模式：卸下当前设备列表，按新模式重建并加载
        /// </summary>
        private void OnAppWorkModelChanged(object sender, AppWorkModel workModel)
        {
            // BeginInvoke runs the swap on the page's dispatcher, where the tree's DataContext has
            // to be set, whichever thread raised the event.
            Dispatcher.BeginInvoke(() =>
            {
                if (DeviceTree.DataContext is AbsDeviceListViewModel oldViewModel)
                {
                    // The old list is torn down before its replacement is built, so the two are
                    // never loaded at the same time.
                    oldViewModel.UnloadForWorkModelSwitch();
                    oldViewModel.OnUnLoad();
                }

                var viewModel = CreateDeviceListViewModel(workModel);
                // The tree is already loaded at this point, so OnLoaded is called directly rather
                // than through the tree's Loaded.
                viewModel.OnLoaded();
                viewModel.LoadForWorkModelSwitch();
            });
        }

        /// <summary>
        /// Demo mode gets the demo list and every other mode gets the regular one; setting
        /// DataContext here is what rebinds the tree.
        /// </summary>
        private AbsDeviceListViewModel CreateDeviceListViewModel(AppWorkModel workModel)
        {
            AbsDeviceListViewModel viewModel = workModel == AppWorkModel.Demo
                ? new DemoDeviceListViewModel()
                : new DeviceListViewModel();
            DeviceTree.DataContext = viewModel;
            return viewModel;
        }
    }
}
