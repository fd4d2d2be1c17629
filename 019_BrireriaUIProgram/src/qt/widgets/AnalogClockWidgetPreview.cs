/*
 * The analog clock preview adds no calls of its own; creation and init come from
 * WidgetPreviewBase.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 模拟时钟控件
    /// </summary>
    public class AnalogClockWidgetPreview : WidgetPreviewBase
    {
        public AnalogClockWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
