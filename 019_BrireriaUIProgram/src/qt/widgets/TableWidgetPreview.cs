/*
 * The table preview adds no setters; creation, lookup and init come from WidgetPreviewBase.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 表格控件
    /// </summary>
    public class TableWidgetPreview : WidgetPreviewBase
    {
        public TableWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
