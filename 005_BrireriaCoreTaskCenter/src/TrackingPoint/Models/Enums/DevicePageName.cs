/*
 * Device pages for tab clicks. BuildDeviceTabClickProperties sends the member name as PageName.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：设备页
    /// </summary>
    public enum DevicePageName
    {
        DeviceSingle,
        DeviceGroup
    }
}
