/*
 * The countdown preview has no extra behaviour; it is created or found and re-initialized through
 * WidgetPreviewBase.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 倒计时控件
    /// </summary>
    public class CountdownWidgetPreview : WidgetPreviewBase
    {
        public CountdownWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
