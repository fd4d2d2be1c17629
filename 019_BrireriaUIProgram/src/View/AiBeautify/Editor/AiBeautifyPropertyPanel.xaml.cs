/*
 * Code-behind for the property panel whose only logic forwards a text box losing focus to the view
 * model's RequestTextFlush, so a debounced text edit is committed as soon as the user leaves the
 * box.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel.AiBeautify.Editor;

namespace Brireria.UI.Program.View.AiBeautify.Editor;

/// <summary>
/// AI 美化编辑器右侧属性面板：页时长、图片替换、文本内容与字体、删除。
/// DataContext 为 <see cref="AiBeautifyPropertyPanelViewModel"/>。
/// </summary>
public partial class AiBeautifyPropertyPanel : UserControl
{
    public AiBeautifyPropertyPanel()
    {
        InitializeComponent();
    }

    /// <summary>文本框失焦时立即提交尚在防抖中的文本修改。</summary>
    private void EditingText_LostFocus(object sender, RoutedEventArgs e)
    {
        (DataContext as AiBeautifyPropertyPanelViewModel)?.RequestTextFlush();
    }
}
