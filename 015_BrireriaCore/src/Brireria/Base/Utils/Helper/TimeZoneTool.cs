using Brireria.Base.Utils.Models;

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

    /// <summary>
    /// 设备时区表的种类：设备平台名（android、linux…）的小写；未知平台为空串
    /// </summary>
    public static string GetDeviceTimeZoneType(string platform)
    {
        return platform?.Trim().ToLowerInvariant() ?? string.Empty;
    }

    /// <summary>
    /// 设备可选的时区：IANA 标识（设备用的标识）与本机的显示名称“(UTC+08:00) …”，按偏移排序。
    /// 支持统一时区（unifiedTimeZoneV1）的设备不分平台用同一张表；这里各平台的表都取自本机时区库，所以相同。
    /// </summary>
    public static List<CustomeTimeZone> GetTimeZoneList(string deviceTimeZoneType, bool? unifiedTimeZoneV1)
    {
        var list = new List<CustomeTimeZone>();
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
        {
            // Windows 上的标识是 Windows 时区名，换成 IANA 标识；换不了的设备不认，跳过
            string id = zone.HasIanaId ? zone.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var ianaId) ? ianaId : null;
            if (id != null && list.All(x => x.TimeZoneID != id))
            {
                list.Add(new CustomeTimeZone { TimeZoneID = id, Name = zone.DisplayName });
            }
        }
        return list;
    }
}
