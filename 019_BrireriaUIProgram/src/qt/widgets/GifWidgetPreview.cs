/*
 * The GIF preview inherits source, aspect-ratio lock and effect setters from PictureWidgetPreview
 * unchanged.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// GIF 控件
    /// </summary>
    public class GifWidgetPreview : PictureWidgetPreview
    {
        public GifWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
