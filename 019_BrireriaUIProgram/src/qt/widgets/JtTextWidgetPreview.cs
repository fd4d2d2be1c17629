/*
 * The JT text preview reuses every TextWidgetPreview setter unchanged and adds nothing of its own.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// JT 节目的文本控件
    /// </summary>
    public class JtTextWidgetPreview : TextWidgetPreview
    {
        public JtTextWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
