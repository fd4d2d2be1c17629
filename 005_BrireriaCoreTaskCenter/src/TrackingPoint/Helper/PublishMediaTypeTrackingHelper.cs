/*
 * Reports one MediaTypeManager Publish event for each page of a program. Every event carries the
 * shared program name plus that page's name and value.
 */
using Brireria.Base.TrackingPoint.Models;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 发布节目时按页上报媒体埋点
    /// </summary>
    public static class PublishMediaTypeTrackingHelper
    {
        /// <summary>
        /// 每页一条埋点
        /// </summary>
        public static void TrackOnPublish(string programName, IEnumerable<PublishPageMediaTrackItem> pages)
        {
            // An empty sequence sends nothing. The result of each TryTrack is discarded, and the
            // method returns nothing.
            foreach (var page in pages)
            {
                TrackingPointManager.Instance.TryTrack("MediaTypeManager", "Publish", () =>
                {
                    var properties = new BaseTrackingProperties();
                    // programName is passed as given, without the empty-string fallback that the
                    // edit helper uses.
                    properties.Values["programName"] = programName;
                    properties.Values["pageName"] = page.PageName;
                    properties.Values["value"] = page.Value;
                    return properties;
                });
            }
        }
    }
}
