/*
 * Editing operations. ProgramEditTrackingHelper.Track sends the member name as the event
 * operation.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：节目编辑（媒体）操作
    /// </summary>
    public enum MediaTypeManagerOperationType
    {
        Import,
        AddMusic,
        PageDelete,
        PlayListSize,
        OpenProperty_Page,
        OpenProperty_Widget
    }
}
