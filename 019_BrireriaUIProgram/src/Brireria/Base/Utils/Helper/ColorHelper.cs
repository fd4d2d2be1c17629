using System.Globalization;
using System.Windows.Media;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 颜色字符串转换
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// "#RRGGBB"、"#AARRGGBB"（# 可省略）转颜色；无法解析时返回全 0（透明黑）
        /// </summary>
        public static Color HexToColor(string hex)
        {
            var text = hex?.Trim().TrimStart('#') ?? string.Empty;
            if ((text.Length != 6 && text.Length != 8) ||
                !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                return default;
            }

            if (text.Length == 6)
            {
                value |= 0xFF000000;
            }

            return Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        /// <summary>
        /// 颜色转 "#AARRGGBB"
        /// </summary>
        public static string ColorToHex(Color color)
        {
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
