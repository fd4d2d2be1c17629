/*
 * A borderless, translucent, non-resizable window that places itself over its owner once loaded.
 * Subclasses can override onLoaded to change where it goes.
 */
using System.Windows;
using System.Windows.Media;

namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 遮罩窗口：无边框、半透明、不在任务栏显示，加载后居中盖在所有者窗口上。
/// 子类把宽高设成所有者的大小时即整个遮住所有者。
/// </summary>
public class MaskWindow : Window
{
    public MaskWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00));
        Loaded += onLoaded;
    }

    /// <summary>
    /// 有所有者时按所有者的位置和实际大小居中；没有所有者时屏幕居中。
    /// </summary>
    protected virtual void onLoaded(object sender, RoutedEventArgs e)
    {
        var owner = Owner;
        if (owner == null)
        {
            // Uses only the work-area size and ignores its offset. For example, a 1920×1040 work
            // area and a 400×300 window give Left 760 and Top 370.
            Left = (SystemParameters.WorkArea.Width - ActualWidth) / 2;
            Top = (SystemParameters.WorkArea.Height - ActualHeight) / 2;
            return;
        }

        Left = owner.Left + (owner.ActualWidth - ActualWidth) / 2;
        Top = owner.Top + (owner.ActualHeight - ActualHeight) / 2;
    }
}
