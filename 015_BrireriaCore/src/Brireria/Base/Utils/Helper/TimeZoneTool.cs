namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 时区换算
/// </summary>
public static class TimeZoneTool
{
    /// <summary>
    /// 时区（IANA 或 Windows 标识）当前的 UTC 偏移，含夏令时，格式 prefix + "+08:00"、prefix + "-03:30"。
    /// 时区为空或本机找不到时返回 defaultValue。
    /// </summary>
    public static string GetOffset(string timeZoneId, string prefix, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return defaultValue;
        }
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
            TimeSpan offset = zone.GetUtcOffset(DateTime.UtcNow);
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            return $"{prefix}{sign}{Math.Abs(offset.Hours):00}:{Math.Abs(offset.Minutes):00}";
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return defaultValue;
        }
    }
}
