/*
 * Device tab clicks. The member name becomes the OperationType in BuildDeviceTabClickProperties.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：设备页标签点击
    /// </summary>
    public enum DeviceTabClickOperationType
    {
        Program,
        Schedule,
        Monitoring,
        ProtocolDebugging,
        RealTimeDebugging
    }
}
