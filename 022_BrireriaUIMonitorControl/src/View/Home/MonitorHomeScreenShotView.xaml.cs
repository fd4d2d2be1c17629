/*
 * The code only loads the XAML for the device screenshot grid; its behaviour comes from the bound
 * view model and the lifecycle base class.
 */
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.MonitorControl.View.Home
{
    /// <summary>
    /// 监控首页的设备截图（MonitorHomeScreenShotViewModel）：截图格，点击打开全屏监看，分组时可翻页
    /// </summary>
    public partial class MonitorHomeScreenShotView : LifecycleUserControl
    {
        public MonitorHomeScreenShotView()
        {
            InitializeComponent();
        }
    }
}
