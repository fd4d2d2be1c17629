using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Controls.ViewModel;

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
            // The work shell loads this page by URI and sets no DataContext.
            DataContext = new SettingsViewModel();
        }
    }
}
