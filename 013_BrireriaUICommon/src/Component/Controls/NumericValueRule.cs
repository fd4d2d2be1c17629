/*
 * Static rules behind NumericControl: rounding, clamping to range and lenient parsing.
 */
using System.Globalization;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 数值输入框的取值规则：按小数位数四舍五入，再限制在 [min, max]（min 大于 max 时不限制）；NaN 原样保留。
/// </summary>
public static class NumericValueRule
{
    public static double Coerce(double value, double min, double max, int decimals)
    {
        if (double.IsNaN(value))
        {
            return value;
        }

        // Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3 with 0 decimals.
        var result = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // An inverted range such as min 10, max 5 applies no limit, so the coercion callback
        // cannot throw.
        if (min <= max)
        {
            result = Math.Min(Math.Max(result, min), max);
        }
        return result;
    }

    /// <summary>
    /// 按当前区域格式解析，失败再按不变区域格式解析
    /// </summary>
    public static bool TryParse(string text, out double value)
    {
        // In a culture that uses a comma for decimals, "1,5" parses in the first call and "1.5" in
        // the invariant one; both give 1.5.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
