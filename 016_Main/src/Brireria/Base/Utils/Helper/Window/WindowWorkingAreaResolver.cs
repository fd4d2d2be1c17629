/*
 * Picks the working area for maximising a window, trying the cursor's screen first and falling
 * back to the window's screen.
 */
using System;
using System.Drawing;

namespace Brireria.Base.Utils.Helper.Window
{
    /// <summary>
    /// 取窗口最大化所用的工作区域：优先鼠标所在屏幕，取不到（异常或空区域）时用窗口所在屏幕
    /// </summary>
    public static class WindowWorkingAreaResolver
    {
        public static Rectangle ResolveWorkingArea(Func<Rectangle> tryGetCurrentCursorWorkingArea,
            Func<Rectangle> tryGetCurrentWindowWorkingArea)
        {
            try
            {
                var area = tryGetCurrentCursorWorkingArea();
                if (area.Width > 0 && area.Height > 0)
                {
                    return area;
                }
            }
            catch (Exception)
            {
            }

            // Exceptions from the fallback are not caught and reach the caller.
            return tryGetCurrentWindowWorkingArea();
        }
    }
}
