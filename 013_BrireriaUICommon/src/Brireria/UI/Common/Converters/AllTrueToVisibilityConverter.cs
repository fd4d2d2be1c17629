/*
 * Multi-binding converter that shows an element only when every bound value is a boxed true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Brireria.UI.Common.Converters
{
    /// <summary>
    /// 多个布尔值都为 true 时 Visible，否则 Collapsed
    /// </summary>
    public class AllTrueToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, UnsetValue and non-bool values count as false; an empty array gives Visible,
            // since All on no items is true.
            return values.All(value => value is true) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only; a two-way binding fails here.
            throw new NotSupportedException();
        }
    }
}
