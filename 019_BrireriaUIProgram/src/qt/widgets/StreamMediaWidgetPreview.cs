/*
 * The streaming media preview relies wholly on WidgetPreviewBase for its native widget's lifecycle
 * calls.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 流媒体控件
    /// </summary>
    public class StreamMediaWidgetPreview : WidgetPreviewBase
    {
        public StreamMediaWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
