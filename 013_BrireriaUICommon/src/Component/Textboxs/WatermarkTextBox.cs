/*
 * A TextBox subclass that adds a Watermark string dependency property, empty by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Common.Component.Textboxs;

/// <summary>
/// 带水印的输入框：Text 为空时显示 Watermark（模板见 Themes/Generic.xaml）。
/// </summary>
public class WatermarkTextBox : TextBox
{
    public static readonly DependencyProperty WatermarkProperty =
        DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkTextBox), new PropertyMetadata(string.Empty));

    static WatermarkTextBox()
    {
        // Points the default style key at this type, so WPF applies this type's theme style
        // instead of the plain TextBox template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WatermarkTextBox), new FrameworkPropertyMetadata(typeof(WatermarkTextBox)));
    }

    public string Watermark
    {
        get => (string)GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }
}
