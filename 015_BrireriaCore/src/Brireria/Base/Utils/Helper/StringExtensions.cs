using System.Globalization;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 字符串转换扩展
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// 按不变区域解析为 double（"2.5"、" 3 "）；null、空串或无法解析返回 0。
    /// </summary>
    public static double ToDouble(this string value)
    {
        return double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
    }
}
