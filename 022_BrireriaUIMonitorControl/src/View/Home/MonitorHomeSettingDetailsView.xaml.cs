/*
 * Code-behind for the home settings details page; InjectViewModel names
 * MonitorHomeSettingDetailsViewModel for it, and the constructor only loads the XAML.
 */
using Brireria.Base.FrameRouter.Attributes;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.Home;
namespace Brireria.UI.MonitorControl.View.Home
{
    /// <summary>
    /// MonitorHomeSettingDetailsView.xaml 的交互逻辑
    /// </summary>
    [InjectViewModel(typeof(MonitorHomeSettingDetailsViewModel))]
    public partial class MonitorHomeSettingDetailsView : LifecyclePage
    {
        /// <summary>
        /// ctor
        /// </summary>
        public MonitorHomeSettingDetailsView()
        {
            InitializeComponent();
        }
    }
}
