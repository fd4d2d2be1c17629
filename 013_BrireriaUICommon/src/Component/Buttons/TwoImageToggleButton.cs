/*
 * Toggle button with two image properties, one for each checked state, drawn by its own default
 * template.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 两张图片的切换按钮：未选中显示 ImagePath，选中显示 ToggleImagePath（模板见 Themes/Generic.xaml）。
/// </summary>
public class TwoImageToggleButton : ToggleButton
{
    /// <summary>
    /// Image for the unchecked state; defaults to null.
    /// </summary>
    public static readonly DependencyProperty ImagePathProperty =
        DependencyProperty.Register(nameof(ImagePath), typeof(ImageSource), typeof(TwoImageToggleButton), new PropertyMetadata(null));

    /// <summary>
    /// Image for the checked state; defaults to null, so nothing shows when checked unless it is
    /// set.
    /// </summary>
    public static readonly DependencyProperty ToggleImagePathProperty =
        DependencyProperty.Register(nameof(ToggleImagePath), typeof(ImageSource), typeof(TwoImageToggleButton), new PropertyMetadata(null));

    static TwoImageToggleButton()
    {
        // Makes WPF look up a style keyed by this type rather than by ToggleButton.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TwoImageToggleButton), new FrameworkPropertyMetadata(typeof(TwoImageToggleButton)));
    }

    public ImageSource ImagePath
    {
        get => (ImageSource)GetValue(ImagePathProperty);
        set => SetValue(ImagePathProperty, value);
    }

    public ImageSource ToggleImagePath
    {
        get => (ImageSource)GetValue(ToggleImagePathProperty);
        set => SetValue(ToggleImagePathProperty, value);
    }
}
