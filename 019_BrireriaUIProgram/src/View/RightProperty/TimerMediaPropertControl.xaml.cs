/*
 * Code-behind that only loads the panel's XAML layout; it defines no handlers or state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// TimerMediaPropertControl.xaml 的交互逻辑
/// </summary>
public partial class TimerMediaPropertControl : UserControl
{
    public TimerMediaPropertControl()
    {
        InitializeComponent();
    }
}
