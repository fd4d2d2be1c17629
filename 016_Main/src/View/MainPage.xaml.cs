using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Device.ViewModel.List;
using Brireria.UI.Device.ViewModel.list;
using Config;
using Config.Models;

namespace Main.View
{
    /// <summary>
    /// 主页：左侧设备树，右侧设备工作区。设备树的视图模型随工作模式切换（演示模式用演示设备列表）
    /// </summary>
    public partial class MainPage : Page
    {
        public MainPage()
        {
            InitializeComponent();
            // Set before the tree is loaded, so the tree's own Loaded hands OnLoaded to it.
            CreateDeviceListViewModel(CommonAppConfig.AppCurrentWorkModel).LoadForWorkModelSwitch();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            CommonAppConfig.AppWorkModelChanged -= OnAppWorkModelChanged;
            CommonAppConfig.AppWorkModelChanged += OnAppWorkModelChanged;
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
            Dispatcher.BeginInvoke(() =>
            {
                if (DeviceTree.DataContext is AbsDeviceListViewModel oldViewModel)
                {
                    oldViewModel.UnloadForWorkModelSwitch();
                    oldViewModel.OnUnLoad();
                }

                var viewModel = CreateDeviceListViewModel(workModel);
                viewModel.OnLoaded();
                viewModel.LoadForWorkModelSwitch();
            });
        }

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
