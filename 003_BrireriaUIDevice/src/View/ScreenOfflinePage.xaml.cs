/*
 * Lifecycle page with no view model and no code logic; its content comes from the markup.
 */
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// 选中设备离线时监控/实时调试标签显示的页面
    /// </summary>
    public partial class ScreenOfflinePage : LifecyclePage
    {
        public ScreenOfflinePage()
        {
            InitializeComponent();
        }
    }
}
