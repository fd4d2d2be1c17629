namespace Brireria.Base.Utils.Models;

/// <summary>
/// 时区列表中的一项：IANA 标识与显示名称
/// </summary>
public class CustomeTimeZone
{
    public string TimeZoneID { get; set; }

    public string Name { get; set; }
}
