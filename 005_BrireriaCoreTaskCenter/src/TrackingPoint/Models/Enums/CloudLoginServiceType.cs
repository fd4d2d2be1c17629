/*
 * Service kinds recorded for cloud login tracking, named as written.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：云平台服务类型
    /// </summary>
    public enum CloudLoginServiceType
    {
        Normal,
        Ai_generate_image,
        Ai_edit_image
    }
}
