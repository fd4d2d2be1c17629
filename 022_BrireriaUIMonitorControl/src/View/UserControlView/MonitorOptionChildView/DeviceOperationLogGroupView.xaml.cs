/*
 * Code-behind for the device operation log group view, tagged with InjectViewModel naming
 * DeviceOperationLogGroupViewModel; the constructor only loads the XAML layout.
 */
using Brireria.Base.FrameRouter.Attributes;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView
{
    /// <summary>
    /// DeviceOperationLogGroupView.xaml 的交互逻辑
    /// </summary>
    [InjectViewModel(typeof(DeviceOperationLogGroupViewModel))]
    public partial class DeviceOperationLogGroupView
    {
        public DeviceOperationLogGroupView()
        {
            InitializeComponent();
        }
    }
}
