/*
 * Sends a terminal control event through TryTrackTerminalControl and returns its result. The
 * properties are built with TrackingPointBuilder inside the callback.
 */
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 终端控制操作埋点
    /// </summary>
    public static class TerminalControlTrackingHelper
    {
        public static bool Track(TerminalControlOperationType operationType, ControlPageName pageName, string terminalType, string sn,
            bool success, string value, string reason, string deviceId)
        {
            return TrackingPointManager.Instance.TryTrackTerminalControl(operationType,
                () => TrackingPointBuilder.BuildTerminalControlProperties(operationType, pageName, terminalType, sn, success, value, reason, deviceId));
        }
    }
}
