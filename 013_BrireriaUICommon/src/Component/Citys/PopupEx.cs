/*
 * Popup that subscribes to its host window's move and resize events while open and nudges its own
 * offset so it is placed again; it unsubscribes when closed.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Brireria.UI.Common.Component.Citys;

/// <summary>
/// 跟随窗口的弹出层：打开期间所在窗口移动或改变大小时重新定位，不会停在原处。
/// </summary>
public class PopupEx : Popup
{
    private Window _window;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Drops any earlier subscription first, so reopening never subscribes twice.
        Detach();
        // Falls back to the popup itself when there is no PlacementTarget; if neither is in a
        // window, nothing is tracked.
        _window = Window.GetWindow(PlacementTarget ?? this);
        if (_window != null)
        {
            _window.LocationChanged += OnWindowMoved;
            _window.SizeChanged += OnWindowMoved;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Detach();
    }

    private void Detach()
    {
        if (_window == null)
        {
            return;
        }
        _window.LocationChanged -= OnWindowMoved;
        _window.SizeChanged -= OnWindowMoved;
        _window = null;
    }

    private void OnWindowMoved(object sender, EventArgs e)
    {
        // 偏移量改变才会触发重新定位，改一下再改回
        var offset = HorizontalOffset;
        HorizontalOffset = offset + 1;
        HorizontalOffset = offset;
    }
}
