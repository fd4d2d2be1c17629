/*
 * Button subclass with one extra image property, styled by its own default template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 图片按钮：ImagePath 图片在上，Content 在下（模板见 Themes/Generic.xaml）。
/// </summary>
public class ImageButton : Button
{
    /// <summary>
    /// Defaults to null, so the button shows no image until one is set.
    /// </summary>
    public static readonly DependencyProperty ImagePathProperty =
        DependencyProperty.Register(nameof(ImagePath), typeof(ImageSource), typeof(ImageButton), new PropertyMetadata(null));

    static ImageButton()
    {
        // Makes WPF look up a style keyed by this type rather than by Button.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(typeof(ImageButton)));
    }

    public ImageSource ImagePath
    {
        get => (ImageSource)GetValue(ImagePathProperty);
        set => SetValue(ImagePathProperty, value);
    }
}
