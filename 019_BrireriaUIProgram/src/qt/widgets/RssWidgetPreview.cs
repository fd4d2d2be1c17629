/*
 * The RSS preview defines no extra calls; its native widget is handled entirely by
 * WidgetPreviewBase.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// RSS 控件
    /// </summary>
    public class RssWidgetPreview : WidgetPreviewBase
    {
        public RssWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
