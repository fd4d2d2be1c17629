/*
 * A window's id, its priority and two media lists; neither list has a default, so either may be
 * null.
 */
namespace Brireria.Core.Program.Overspec.DAL
{
    /// <summary>
    /// 页面中的一个窗口及其视频素材；OverSpecInfos 为裁决后超规格素材的目标媒体信息
    /// </summary>
    public class WindowInfo
    {
        public int WindowId { get; set; }

        public int WindowPriority { get; set; }

        public List<MediaInfo> MediaInfos { get; set; }

        public List<MediaInfo> OverSpecInfos { get; set; }
    }
}
