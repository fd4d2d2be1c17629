/*
 * Sends settings tracking events through TryTrackSettings, keyed by the operation. Each event
 * carries a value property, and result events also carry a success flag. Both methods return the
 * TryTrackSettings result.
 */
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 设置类操作埋点
    /// </summary>
    public static class SettingsTrackingHelper
    {
        public static bool Track(SettingsOperationType operationType, string value = "")
        {
            return TrackingPointManager.Instance.TryTrackSettings(operationType, () =>
            {
                var properties = new BaseTrackingProperties();
                properties.Values["value"] = value;
                return properties;
            });
        }

        /// <summary>
        /// Differs from Track only by the added success entry, which is stored as a boolean rather
        /// than as text.
        /// </summary>
        public static bool TrackResult(SettingsOperationType operationType, bool success, string value = "")
        {
            return TrackingPointManager.Instance.TryTrackSettings(operationType, () =>
            {
                var properties = new BaseTrackingProperties();
                properties.Values["success"] = success;
                properties.Values["value"] = value;
                return properties;
            });
        }
    }
}
