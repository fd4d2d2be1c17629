/*
 * Code-behind for the colorful text property panel; it only loads its XAML, with all behaviour in
 * bindings.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 炫彩字属性面板（DataContext 为炫彩字属性视图模型）：自动字号与字号。
/// </summary>
public partial class ColorTextPropertyControl : UserControl
{
    public ColorTextPropertyControl()
    {
        InitializeComponent();
    }
}
