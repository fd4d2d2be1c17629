using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Controls.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.Controls.View
{
    /// <summary>
    /// 终端控制的设置页（由终端控制页按 /UI.Controls;component/View/Settings.xaml 加载）
    /// </summary>
    public partial class Settings : LifecyclePage
    {
        public Settings()
        {
            InitializeComponent();
            // The work shell loads this page by URI and sets no DataContext. A tab whose content is not a
            // setting page (restart) is passed as null.
            var settings = SettingTabs.Items.OfType<TabItem>()
                .Select(tab => (tab.Content as FrameworkElement)?.DataContext as AbsSettingControlViewModel)
                .ToList();
            var viewModel = new SettingsViewModel(settings);
            // The restart tab's button reboots the selected device.
            foreach (var restart in SettingTabs.Items.OfType<TabItem>().Select(tab => (tab.Content as FrameworkElement)?.DataContext).OfType<RestartViewVM>())
            {
                restart.RestartAction = viewModel.Restart;
            }

            DataContext = viewModel;
        }
    }
}
