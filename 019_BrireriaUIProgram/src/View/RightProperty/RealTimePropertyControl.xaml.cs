using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 实时媒体属性面板（DataContext 为实时媒体属性视图模型）：文字字号与颜色。
/// </summary>
public partial class RealTimePropertyControl : UserControl
{
    public RealTimePropertyControl()
    {
        InitializeComponent();
    }
}
