/*
 * Wraps one canvas container as a native preview object. The constructor either creates the object
 * in the renderer from the container data serialized to JSON, or finds one the renderer already
 * made. It then stores the native id back on the data as WinId. The remaining methods forward
 * border settings for that id.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 画布上的一个窗口（容器）
    /// </summary>
    public class ContainerPreview : MediaWidgetBase
    {
        public WidgetContainerData Data { get; }

        public override Layout ContainerLayout => Data.Layout;

        /// <param name="isCreate">false 时容器已由渲染器创建（拖放落入），按 uuid 取其 id</param>
        public ContainerPreview(WidgetContainerData data, bool isCreate)
        {
            Data = data;
            var uuid = data.Uuid.ToString();
            // Creation passes a zero parent, which the renderer takes as a container. FindWidget
            // returns zero when nothing matches, and that zero is then stored in WinId as well.
            Id = isCreate
                ? RtPreviewDll.CreateWidget(IntPtr.Zero, "container", uuid, JsonConvert.SerializeObject(data))
                : RtPreviewDll.FindWidget(uuid);
            data.WinId = Id;
        }

        public void SetWidgetContainerEnable() => RtPreviewDll.SetWidgetContainerEnable(Id, true);

        /// <summary>
        /// A null image path is sent as an empty string, so the native side never receives a null
        /// string pointer.
        /// </summary>
        public void SetWidgetBorderType(int type, string imagePath) => RtPreviewDll.SetWidgetBorderType(Id, type, imagePath ?? string.Empty);

        public void SetWidgetBorderWidth(int width) => RtPreviewDll.SetWidgetBorderWidth(Id, width);

        public void SetWidgetBorderBackColor(string color) => RtPreviewDll.SetWidgetBorderBackColor(Id, color);

        public void SetWidgetBorderGraColor(string color) => RtPreviewDll.SetWidgetBorderGraColor(Id, color);

        public void SetWidgetBorderScrollSpeed(int speed) => RtPreviewDll.SetWidgetBorderScrollSpeed(Id, speed);

        public void SetWidgetBorderDirection(int direction) => RtPreviewDll.SetWidgetBorderDirection(Id, direction);
    }
}
