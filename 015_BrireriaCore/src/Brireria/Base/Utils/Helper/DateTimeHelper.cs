/*
 * Converts between DateTime and protocol time strings with invariant culture: parsing drops the
 * zone suffix and formatting appends the fixed one. The local time zone is mapped to an IANA id.
 */
using System.Globalization;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 播放协议时间串与时区帮助类。协议时间串形如 "2019-07-10T12:00:00Z+08:00"，"Z+08:00" 为固定后缀。
/// </summary>
public static class DateTimeHelper
{
    private const string ProtocolTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";
    private const string ProtocolTimeSuffix = "Z+08:00";

    /// <summary>
    /// 取 'Z' 之前的日期时间（后缀忽略）；无法解析时抛出 FormatException。
    /// </summary>
    public static DateTime GetTimeFromString(string time)
    {
        // Keeps only the text before the first 'Z', so "2019-07-10T12:00:00Z+08:00" becomes
        // "2019-07-10T12:00:00". A null input becomes an empty string, which ParseExact rejects
        // with a FormatException.
        string text = time?.Split('Z')[0].Trim();
        return DateTime.ParseExact(text ?? string.Empty, ProtocolTimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 生成协议时间串："yyyy-MM-ddTHH:mm:ss" 加 "Z+08:00"。
    /// </summary>
    public static string GetDateTime(DateTime time)
    {
        return time.ToString(ProtocolTimeFormat, CultureInfo.InvariantCulture) + ProtocolTimeSuffix;
    }

    /// <summary>
    /// 本机时区的 IANA 标识；Windows 时区名无法映射时返回原标识。
    /// </summary>
    public static string GetCurrentIanaTimeZoneId()
    {
        string id = TimeZoneInfo.Local.Id;
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId))
        {
            return ianaId;
        }
        return id;
    }
}
