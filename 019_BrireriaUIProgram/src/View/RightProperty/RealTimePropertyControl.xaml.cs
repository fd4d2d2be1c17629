/*
 * Code-behind for the real-time media property panel. When the font size binding writes its value
 * back to the source, a JT view model runs its font size command and then previews and saves.
 */
using System.Windows.Controls;
using System.Windows.Data;
using Brireria.UI.Program.ViewModel.RightProperty.EnvironmentalMonitoring;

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

    /// <summary>
    /// JT 节目的实时组件：字号改后数值与单位文字取同一字号，再预览并保存
    /// </summary>
    private void FontSize_SourceUpdated(object sender, DataTransferEventArgs e)
    {
        // Other view models get nothing from this handler, so only JT programs sync the sizes
        // here.
        if (DataContext is RealTimeJtPropertyControlViewModel jt)
        {
            jt.JtFontSizeChangeCommand.Execute(null);
            jt.PreviewAndSave();
        }
    }
}
