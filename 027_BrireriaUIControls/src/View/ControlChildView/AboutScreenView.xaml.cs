/*
 * Code-behind for a read-only about page; it only loads its XAML and adds no logic.
 */
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 关于屏幕页（AboutScreenViewModel，只读）：版本、接收卡、内存、存储、调试配置、终端时间
    /// </summary>
    public partial class AboutScreenView : LifecycleUserControl
    {
        public AboutScreenView()
        {
            InitializeComponent();
        }
    }
}
