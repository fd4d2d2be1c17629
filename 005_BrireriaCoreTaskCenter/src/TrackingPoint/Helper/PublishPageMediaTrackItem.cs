/*
 * Carries one page's name and tracking value into PublishMediaTypeTrackingHelper.TrackOnPublish.
 */
namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 发布时一页的媒体埋点项
    /// </summary>
    public class PublishPageMediaTrackItem
    {
        public string PageName { get; set; }

        /// <summary>该页的埋点值（JSON）</summary>
        public string Value { get; set; }
    }
}
