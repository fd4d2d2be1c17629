/*
 * Code-behind for the restart page; it only loads its XAML and adds no logic.
 */
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 重启页（RestartViewVM）
    /// </summary>
    public partial class RestartView : LifecycleUserControl
    {
        public RestartView()
        {
            InitializeComponent();
        }
    }
}
