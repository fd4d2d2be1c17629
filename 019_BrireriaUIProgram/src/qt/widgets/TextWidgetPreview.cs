/*
 * Text preview whose setters each push one setting to the native widget addressed by Id. Content
 * objects are serialized to JSON and sent with the widget data's AiGenerated flag, and enums go as
 * their int values. Scroll, page-switch, offset, antialiasing and background values pass through
 * unchanged. JtTextWidgetPreview inherits all of these.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 文本控件
    /// </summary>
    public class TextWidgetPreview : WidgetPreviewBase
    {
        public TextWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>
        /// 更新文本内容（富文本内容对象以 JSON 传给渲染器）
        /// </summary>
        public void setSource(object content) => RtPreviewDll.SetWidgetSource(Id, Newtonsoft.Json.JsonConvert.SerializeObject(content), Widget.AiGenerated);

        /// <summary>
        /// Sends the enum's underlying int, so the renderer's meaning depends on SwitchingType's
        /// numeric values staying fixed.
        /// </summary>
        public void setDisplayType(Brireria.Core.Program.Models.Enums.SwitchingType displayType) => RtPreviewDll.SetWidgetDisplayType(Id, (int)displayType);

        /// <summary>
        /// The caller chooses whether speed is per pixel; the document preview always passes false
        /// for the same call.
        /// </summary>
        public void setScrollSpeed(bool byPixel, int speed) => RtPreviewDll.SetWidgetScrollSpeed(Id, byPixel, speed);

        /// <summary>
        /// The MoveType value is cast to int before crossing to the renderer, so the enum's
        /// numbering must match what the renderer expects.
        /// </summary>
        public void setScrollDirection(Brireria.Core.Program.Models.Enums.MoveType moveType) => RtPreviewDll.SetWidgetScrollDirection(Id, (int)moveType);

        public void setScrollIsEndToEnd(bool isEndToEnd) => RtPreviewDll.SetWidgetScrollIsEndToEnd(Id, isEndToEnd);

        public void setPageSwitchTime(long time) => RtPreviewDll.SetWidgetPageSwitchTime(Id, time);

        public void setPageSwitchAnimationType(int type) => RtPreviewDll.SetWidgetPageSwitchAnimationType(Id, type);

        public void setPageSwitchAnimationTime(long time) => RtPreviewDll.SetWidgetPageSwitchAnimationTime(Id, time);

        /// <summary>
        /// The offset is a double passed through without clamping; any range limits are left to the
        /// renderer.
        /// </summary>
        public void setVerticalOffset(double offset) => RtPreviewDll.SetWidgetVerticalOffset(Id, offset);

        public void setTextJagged(bool antialiasing) => RtPreviewDll.SetWidgetTextJagged(Id, antialiasing);

        /// <summary>
        /// The color string is forwarded as is, with no format check on this side.
        /// </summary>
        public void setBackgroundColor(string color) => RtPreviewDll.SetWidgetBackgroundColor(Id, color);
    }
}
