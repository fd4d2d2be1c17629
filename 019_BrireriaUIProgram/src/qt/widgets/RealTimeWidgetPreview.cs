/*
 * The real-time data preview needs only the WidgetPreviewBase create, find and init path.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 实时数据控件
    /// </summary>
    public class RealTimeWidgetPreview : WidgetPreviewBase
    {
        public RealTimeWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
