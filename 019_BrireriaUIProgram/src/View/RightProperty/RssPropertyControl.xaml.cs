/*
 * Code-behind for the RSS property panel. Its only logic forwards the animation combo box's newly
 * selected item to the view model's AnimationSearchCommand.
 */
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel.RightProperty;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// RSS 属性面板（DataContext 为 RSS 属性视图模型）：地址、更新周期（分钟）、标题/发布时间/正文的文字，
/// 以及翻页或滚动的播放方式。
/// </summary>
public partial class RssPropertyControl : UserControl
{
    public RssPropertyControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 选中的动画经 AnimationSearchCommand 写入，动画名与动画时长可否编辑随之更新。
    /// </summary>
    private void Animation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing happens if the DataContext isn't an RSS view model or the selection was cleared
        // to null.
        if (DataContext is RssPropertyViewModel vm && (sender as ComboBox)?.SelectedItem is { } item)
        {
            vm.AnimationSearchCommand.Execute(item);
        }
    }
}
