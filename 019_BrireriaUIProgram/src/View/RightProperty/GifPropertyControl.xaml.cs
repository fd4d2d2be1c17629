using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// GIF 属性面板（普通与 JT 节目共用，DataContext 为 GIF 属性视图模型）：时长、次数、宽高比锁定，
/// 以及替换与旋转。
/// </summary>
public partial class GifPropertyControl : UserControl
{
    public GifPropertyControl()
    {
        InitializeComponent();
    }
}
