using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.MonitorControl.View
{
    /// <summary>
    /// 设备的“监控”页：显示单台设备的监控首页
    /// </summary>
    public partial class MainControlPage : LifecyclePage
    {
        public MainControlPage()
        {
            InitializeComponent();
            MonitorFrame.Content = new MonitorHomeView();
        }
    }
}
