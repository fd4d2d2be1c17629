using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 计时控件
    /// </summary>
    public class TimerMediaWidgetPreview : WidgetPreviewBase
    {
        /// <summary>
        /// Passes the container, widget data and create flag to the base unchanged and adds
        /// nothing.
        /// </summary>
        public TimerMediaWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
