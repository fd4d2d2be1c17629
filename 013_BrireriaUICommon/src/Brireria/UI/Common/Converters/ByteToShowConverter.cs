/*
 * One-way converter from a numeric value to a short size text in binary (1024-based) units up to
 * TB.
 */
using System.Globalization;
using System.Windows.Data;

namespace Brireria.UI.Common.Converters
{
    /// <summary>
    /// 字节数显示为带单位的大小，如 1536 → "1.50KB"
    /// </summary>
    public class ByteToShowConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double bytes;
            try
            {
                bytes = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            // Divides until below 1024 or TB is reached: 1536 gives 1.5 KB, 1023 stays "1023B",
            // and negative sizes stay in B.
            while (bytes >= 1024 && unit < units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }

            // Plain bytes show no decimals; every larger unit shows two.
            return unit == 0 ? $"{bytes:0}{units[unit]}" : $"{bytes:0.00}{units[unit]}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
