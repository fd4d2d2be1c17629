/*
 * Holds the width, height and bit depth carried by a display-change message and builds them from
 * its raw parameters.
 */
using System;

namespace Brireria.Base.Utils.Models
{
    /// <summary>
    /// WM_DISPLAYCHANGE 携带的显示参数：wParam 为每像素位数，lParam 低字为宽、高字为高
    /// </summary>
    public readonly struct DisplayTopologyMetrics
    {
        public DisplayTopologyMetrics(int width, int height, int bitsPerPixel)
        {
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
        }

        public int Width { get; }

        public int Height { get; }

        public int BitsPerPixel { get; }

        public static DisplayTopologyMetrics FromWin32Params(IntPtr wParam, IntPtr lParam)
        {
            long l = lParam.ToInt64();
            // Example: an lParam of 0x04380780 gives width 0x780 = 1920 and height 0x438 = 1080;
            // bits per pixel is wParam as it is.
            return new DisplayTopologyMetrics((int)(l & 0xFFFF), (int)((l >> 16) & 0xFFFF), (int)wParam.ToInt64());
        }
    }
}
