/*
 * Paged document preview whose methods each forward one setting to the native widget by Id: the
 * page image list, a loading indicator, the transition effect and timing, the display type and the
 * scroll speed.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// Word/PPT/PDF 文档控件（按页图片预览）
    /// </summary>
    public class DocumentWidgetPreview : WidgetPreviewBase
    {
        public DocumentWidgetPreview(IntPtr containerId, WidgetData widget, bool isCreate) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>
        /// A null list is sent as an empty one, so the renderer always gets a JSON array; for
        /// example, null becomes "[]".
        /// </summary>
        public void SetPictureList(List<string> imagePaths) => RtPreviewDll.SetWidgetPictureList(Id, Newtonsoft.Json.JsonConvert.SerializeObject(imagePaths ?? new List<string>()));

        public void SetLoadingShow(bool show) => RtPreviewDll.SetWidgetLoadingShow(Id, show);

        public void SetEffectType(int type) => RtPreviewDll.SetWidgetEffectType(Id, type);

        public void SetEffectDuration(long duration) => RtPreviewDll.SetWidgetEffectDuration(Id, duration);

        public void SetWidgetPageDuration(long duration) => RtPreviewDll.SetWidgetPageDuration(Id, duration);

        /// <summary>
        /// The renderer receives the enum's numeric value, so changing SwitchingType's numbering
        /// changes what it gets.
        /// </summary>
        public void SetDisplayType(Brireria.Core.Program.Models.Enums.SwitchingType displayType) => RtPreviewDll.SetWidgetDisplayType(Id, (int)displayType);

        /// <summary>
        /// byPixel is always false here, unlike TextWidgetPreview, where the caller chooses it.
        /// </summary>
        public void SetWidgetScrollSpeed(int speed) => RtPreviewDll.SetWidgetScrollSpeed(Id, false, speed);
    }
}
