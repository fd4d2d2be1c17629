using System.Windows.Controls;

namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 遮罩视图；DataContext 为 <see cref="AiCommonOverlayViewModel"/>。</summary>
public partial class AiCommonOverlay : UserControl
{
    public AiCommonOverlay()
    {
        InitializeComponent();
    }
}
