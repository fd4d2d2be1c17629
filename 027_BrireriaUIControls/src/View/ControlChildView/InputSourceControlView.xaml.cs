/*
 * Code-behind for the input source page; it only loads its XAML and holds no logic.
 */
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Controls.View.ControlChildView
{
    /// <summary>
    /// 输入源页（InputSourceControlViewModel）
    /// </summary>
    public partial class InputSourceControlView : LifecycleUserControl
    {
        public InputSourceControlView()
        {
            InitializeComponent();
        }
    }
}
