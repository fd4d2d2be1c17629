/*
 * Loads the XAML for the device log content; its data and commands come from the DataContext that
 * the hosting page supplies.
 */
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.UserControlView.MonitorOptionChildView
{
    /// <summary>
    /// 设备日志的内容，DataContext 为 DeviceOperationLogBaseViewModel；设备日志页与分组卡片详情页共用
    /// </summary>
    public partial class DeviceOperationLogView : UserControl
    {
        public DeviceOperationLogView()
        {
            InitializeComponent();
        }
    }
}
