/*
 * The simple weather preview adds nothing; it is created or found and re-initialized via
 * WidgetPreviewBase.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 简易天气控件
    /// </summary>
    public class SimpleWeatherWidgetPreview : WidgetPreviewBase
    {
        public SimpleWeatherWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }
    }
}
