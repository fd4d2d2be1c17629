/*
 * The HDMI preview adds no calls; creation, lookup and init all come from WidgetPreviewBase.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// HDMI 画面控件
    /// </summary>
    public class HdmiWidgetPreview : WidgetPreviewBase
    {
        public HdmiWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
