/*
 * The database preview relies entirely on WidgetPreviewBase for creating, finding and
 * re-initializing its native widget.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 数据库控件
    /// </summary>
    public class DataBaseWidgetPreview : WidgetPreviewBase
    {
        public DataBaseWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
