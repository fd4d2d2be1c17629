using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 视频控件（以缩略图预览）
    /// </summary>
    public class VideoThumbWidgetPreview : PictureWidgetPreview
    {
        /// <summary>
        /// Inherits the source, aspect-ratio and effect setters from the picture preview and adds
        /// none.
        /// </summary>
        public VideoThumbWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
