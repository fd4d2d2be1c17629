/*
 * Colorful text preview that, beyond base creation and init, only forwards a font size to the
 * native widget addressed by Id.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 炫彩字控件
    /// </summary>
    public class ColorTextWidgetPreview : WidgetPreviewBase
    {
        public ColorTextWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }

        public void SetFontSize(double size) => RtPreviewDll.SetWidgetFontSize(Id, size);
    }
}
