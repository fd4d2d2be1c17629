/*
 * Code-behind for the web page property panel; it only loads its XAML, all behaviour in bindings.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 网页属性面板（DataContext 为网页属性视图模型）：地址、时长与刷新周期（分钟）。
/// </summary>
public partial class HtmlPropertyControl : UserControl
{
    public HtmlPropertyControl()
    {
        InitializeComponent();
    }
}
