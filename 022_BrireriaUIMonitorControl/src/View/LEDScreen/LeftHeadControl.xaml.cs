/*
 * Code-behind for a user control that only loads its XAML layout and has no logic of its own.
 */
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.LEDScreen
{
    /// <summary>
    /// LeftHeadControl.xaml 的交互逻辑
    /// </summary>
    public partial class LeftHeadControl : UserControl
    {
        public LeftHeadControl()
        {
            InitializeComponent();
        }

    }
}
