/*
 * A Window base class that takes keyboard focus itself on mouse-downs that reach the window, plus
 * a helper that walks the visual tree upward.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Brireria.UI.Common.Component.Windows;

/// <summary>
/// 点击窗口空白处（没有控件处理的鼠标按下）时收回键盘焦点，使输入框失去焦点。
/// </summary>
public class FocusWindow : Window
{
    public FocusWindow()
    {
        // Needed so that Focus() below can succeed; a window that is not focusable would leave
        // focus cleared with no element holding it.
        Focusable = true;
        MouseDown += (_, _) =>
        {
            Keyboard.ClearFocus();
            Focus();
        };
    }

    /// <summary>
    /// 沿可视树向上找第一个 T 类型的祖先（不含自身），找不到返回 null。
    /// </summary>
    protected static T FindVisualAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        var current = element == null ? null : VisualTreeHelper.GetParent(element);
        while (current != null && current is not T)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return current as T;
    }
}
