/*
 * Keeps a flat list of the canvas children and their rectangles so a point can be matched to a
 * child without walking the visual tree. The list is filled in the constructor and again by each
 * UpdateAllPositions. HitTest only reads it, so results describe the canvas as it was at the last
 * update.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.ViewModel.LEDScreen
{
    /// <summary>
    /// 画布子控件的位置缓存：记下每个子控件在画布上的矩形，鼠标划过时按点查找格子，不必每次遍历可视树。
    /// 画布重绘或尺寸变化后调用 UpdateAllPositions 重新记录。
    /// </summary>
    public class ControlPositionCache
    {
        private readonly Canvas _canvas;
        private readonly List<(FrameworkElement Element, Rect Bounds)> _positions = new List<(FrameworkElement, Rect)>();

        public ControlPositionCache(Canvas canvas)
        {
            _canvas = canvas;
            UpdateAllPositions();
        }

        /// <summary>
        /// 重新记录画布上全部可命中的子控件的位置（未设置 Left/Top 的按 0 计，未设置宽高的取实际宽高）
        /// </summary>
        public void UpdateAllPositions()
        {
            // Clearing first means a null canvas leaves an empty cache, and HitTest then returns
            // null.
            _positions.Clear();
            if (_canvas == null)
            {
                return;
            }

            foreach (var child in _canvas.Children.OfType<FrameworkElement>())
            {
                // Children that are not hit-testable, such as the wiring lines, are left out, so
                // points over them reach the child below.
                if (!child.IsHitTestVisible)
                {
                    continue;
                }

                var left = Canvas.GetLeft(child);
                var top = Canvas.GetTop(child);
                // An explicit Width is used when set, so a child sized in code is measured
                // correctly even before layout fills ActualWidth.
                var width = double.IsNaN(child.Width) ? child.ActualWidth : child.Width;
                var height = double.IsNaN(child.Height) ? child.ActualHeight : child.Height;
                _positions.Add((child, new Rect(double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top, width, height)));
            }
        }

        /// <summary>
        /// 画布坐标 point 处最上层的子控件，没有时为 null
        /// </summary>
        public FrameworkElement HitTest(Point point)
        {
            // Scanning from the end returns the child added last, which is drawn on top.
            // Rect.Contains includes the edges, so a point on a shared border matches the later
            // child.
            for (var i = _positions.Count - 1; i >= 0; i--)
            {
                if (_positions[i].Bounds.Contains(point))
                {
                    return _positions[i].Element;
                }
            }

            return null;
        }
    }
}
