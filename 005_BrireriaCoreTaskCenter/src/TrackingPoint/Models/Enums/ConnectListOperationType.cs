/*
 * Operation recorded for connect list tracking. Startup is its only member.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：连接列表上报
    /// </summary>
    public enum ConnectListOperationType
    {
        Startup
    }
}
