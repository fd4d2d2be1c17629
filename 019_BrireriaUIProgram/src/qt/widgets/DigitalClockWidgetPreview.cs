/*
 * The digital clock preview adds nothing to WidgetPreviewBase; all interaction is the base create,
 * find and init path.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 数字时钟控件
    /// </summary>
    public class DigitalClockWidgetPreview : WidgetPreviewBase
    {
        public DigitalClockWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
