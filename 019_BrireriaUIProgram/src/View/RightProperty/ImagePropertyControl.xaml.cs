/*
 * Code-behind for the shared image property panel; besides loading its XAML it forwards two events
 * to CommonImagePropertyViewModel: an animation pick goes to AnimationSearchCommand and the
 * duration box losing focus runs InAnimationDurationChange.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel.RightProperty.Image;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 图片属性面板（普通与 JT 节目共用，DataContext 为图片属性视图模型）：时长、宽高比锁定、入场动画，
/// 以及替换、裁剪、旋转与翻转。
/// </summary>
public partial class ImagePropertyControl : UserControl
{
    public ImagePropertyControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 选中的动画经 AnimationSearchCommand 写入，动画名与动画时长可否编辑随之更新。
    /// </summary>
    private void Animation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped when the DataContext is another view model or the selection was cleared, so
        // clearing the box sends nothing to the command.
        if (DataContext is CommonImagePropertyViewModel vm && (sender as ComboBox)?.SelectedItem is { } item)
        {
            vm.AnimationSearchCommand.Execute(item);
        }
    }

    /// <summary>
    /// 动画时长改完（输入框失去焦点）时同步预览并保存。
    /// </summary>
    private void AnimationDuration_LostFocus(object sender, RoutedEventArgs e)
    {
        (DataContext as CommonImagePropertyViewModel)?.InAnimationDurationChange.Execute(null);
    }
}
