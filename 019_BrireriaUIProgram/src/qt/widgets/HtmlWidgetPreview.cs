/*
 * The web page preview has no own setters and depends only on WidgetPreviewBase for its native
 * widget.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 网页控件
    /// </summary>
    public class HtmlWidgetPreview : WidgetPreviewBase
    {
        public HtmlWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
