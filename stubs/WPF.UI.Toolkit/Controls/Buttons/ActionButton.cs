// Stand-in for the WPF.UI.Toolkit library, written from the program's callers; the library itself
// is not served by any registry here. The look (icon beside the content) comes from the style the
// program applies.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPF.UI.Toolkit.Controls.Buttons;

/// <summary>A button that carries an icon and its size for its template.</summary>
public class ActionButton : Button
{
    public static readonly DependencyProperty DefaultIconSourceProperty =
        DependencyProperty.Register(nameof(DefaultIconSource), typeof(ImageSource), typeof(ActionButton));

    public static readonly DependencyProperty IconWidthProperty =
        DependencyProperty.Register(nameof(IconWidth), typeof(double), typeof(ActionButton), new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty IconHeightProperty =
        DependencyProperty.Register(nameof(IconHeight), typeof(double), typeof(ActionButton), new PropertyMetadata(double.NaN));

    public ImageSource DefaultIconSource
    {
        get => (ImageSource)GetValue(DefaultIconSourceProperty);
        set => SetValue(DefaultIconSourceProperty, value);
    }

    public double IconWidth
    {
        get => (double)GetValue(IconWidthProperty);
        set => SetValue(IconWidthProperty, value);
    }

    public double IconHeight
    {
        get => (double)GetValue(IconHeightProperty);
        set => SetValue(IconHeightProperty, value);
    }
}
