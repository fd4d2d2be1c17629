/*
 * Code-behind for the database widget property panel; it only loads its XAML, with all behaviour
 * in bindings.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 数据库组件属性面板（DataContext 为数据库组件属性视图模型）：播放时长。
/// </summary>
public partial class DataBasePropertyControl : UserControl
{
    public DataBasePropertyControl()
    {
        InitializeComponent();
    }
}
