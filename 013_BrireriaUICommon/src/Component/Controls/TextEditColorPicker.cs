/*
 * Combo box whose items are brushes made from a fixed colour list, each shown as a small bordered
 * square filled with the brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 文本编辑器的颜色下拉框：选项为常用颜色画刷（SelectedItem 是 SolidColorBrush），每项显示为色块。
/// </summary>
public class TextEditColorPicker : ComboBox
{
    /// <summary>
    /// Thirteen colours, starting with Transparent, so "no colour" can be chosen.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Colors.Transparent, Colors.White, Colors.Black, Colors.Gray, Colors.Red, Colors.Orange,
        Colors.Yellow, Colors.Lime, Colors.Green, Colors.Cyan, Colors.Blue, Colors.Purple, Colors.Magenta
    };

    public TextEditColorPicker()
    {
        var swatch = new FrameworkElementFactory(typeof(Border));
        swatch.SetValue(WidthProperty, 16d);
        swatch.SetValue(HeightProperty, 16d);
        swatch.SetValue(Border.BorderBrushProperty, Brushes.Gray);
        swatch.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // A Binding with no path binds to the item itself, so the item's brush fills the square.
        swatch.SetBinding(Border.BackgroundProperty, new Binding());
        ItemTemplate = new DataTemplate { VisualTree = swatch };
        // Each control builds its own brush objects, so SelectedItem holds one of these instances.
        ItemsSource = Palette.Select(color => new SolidColorBrush(color)).ToList();
    }
}
