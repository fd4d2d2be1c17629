/*
 * Code-behind for the multi-screen splicing page; it only loads its XAML and adds no handlers.
 */
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 多屏拼接页（MultiScreenSpliceControlViewModel）：拼接模式、方向、按数量或按宽度
    /// </summary>
    public partial class MultiScreenSpliceControlView : LifecycleUserControl
    {
        public MultiScreenSpliceControlView()
        {
            InitializeComponent();
        }
    }
}
