/*
 * Reads the horizontal DPI of the screen device context through GDI+ and logs it; readings below
 * 96 and any failure both give 96.
 */
using System.Drawing;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public static class ScreenDpiHelper
{
    public static double GetDpi()
    {
        try
        {
            using var graph = Graphics.FromHwnd(nint.Zero);
            var dpi = graph.DpiX > 96 ? graph.DpiX : 96;
            NLogHelper.LogInfo($"当前dpi为{dpi}");
            return dpi;
        }
        catch (Exception e)
        {
            NLogHelper.LogError("dpi获取失败", e);
        }
        return 96;
    }

}
