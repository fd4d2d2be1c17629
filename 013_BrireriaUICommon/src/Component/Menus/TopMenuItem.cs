/*
 * Menu item that turns an image source property into a ready-made icon element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brireria.UI.Common.Component.Menus;

/// <summary>
/// 顶部/右键菜单项；IconSource 设置后显示为菜单项图标。
/// </summary>
public class TopMenuItem : MenuItem
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(TopMenuItem),
            new PropertyMetadata(null, OnIconSourceChanged));

    public ImageSource IconSource
    {
        get => (ImageSource)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var item = (TopMenuItem)d;
        // Builds a new 16 by 16 Image on each change; a null source removes the icon.
        item.Icon = e.NewValue is ImageSource source ? new Image { Source = source, Width = 16, Height = 16 } : null;
    }
}
