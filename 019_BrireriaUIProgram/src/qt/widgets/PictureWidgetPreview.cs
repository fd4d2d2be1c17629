/*
 * Picture preview that is also the base of the GIF and video-thumbnail previews. It forwards a new
 * source with an AI-generated flag, the aspect-ratio lock read from the widget data, and effect
 * settings to the native widget. A null source is sent as an empty string, and a missing Border or
 * AspectRatio counts as unlocked.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 图片控件（视频缩略图、GIF 亦由此派生）
    /// </summary>
    public class PictureWidgetPreview : WidgetPreviewBase
    {
        public PictureWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>
        /// 更换显示的文件
        /// </summary>
        public void SetWidgetSource(string source, bool aiGenerated) => RtPreviewDll.SetWidgetSource(Id, source ?? string.Empty, aiGenerated);

        /// <summary>
        /// 按控件数据中的宽高比锁定状态刷新预览
        /// </summary>
        public void UpdateAspectRatioLock() => RtPreviewDll.SetWidgetAspectRatioLock(Id, Widget.Border?.AspectRatio?.IsLocked ?? false);

        /// <summary>
        /// The effect type is a raw int passed through with no range check; the duration is
        /// likewise forwarded unchanged.
        /// </summary>
        public void SetWidgetEffectType(int type) => RtPreviewDll.SetWidgetEffectType(Id, type);

        public void SetWidgetEffectDuration(long duration) => RtPreviewDll.SetWidgetEffectDuration(Id, duration);
    }
}
