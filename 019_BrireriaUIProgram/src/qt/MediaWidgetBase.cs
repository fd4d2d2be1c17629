/*
 * Base for the managed handles of native preview objects: Id holds the pointer the renderer
 * returned, and each setter passes it to the matching native call. Dispose destroys the native
 * object and zeroes Id. UpdateWidgetDuration maps a renderer duration report to its widget data
 * through PreviewManager.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using System.Runtime.InteropServices;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览窗口中一个原生对象（容器或控件）的封装；Id 为原生侧 ANSI 字符串 id 的指针
    /// </summary>
    public abstract class MediaWidgetBase
    {
        protected IntPtr Id;

        public IntPtr GetId() => Id;

        /// <summary>
        /// 原生 id 的字符串形式（回调里的 id 与之比较）
        /// </summary>
        public string IdString => Id == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(Id);

        /// <summary>
        /// 预览框改变时回写的布局
        /// </summary>
        public abstract Layout ContainerLayout { get; }

        public void SetWidgetX(float x) => RtPreviewDll.SetWidgetX(Id, x);

        public void SetWidgetY(float y) => RtPreviewDll.SetWidgetY(Id, y);

        public void SetWidgetWidth(float width) => RtPreviewDll.SetWidgetWidth(Id, width);

        public void SetWidgetHeight(float height) => RtPreviewDll.SetWidgetHeight(Id, height);

        public void SetWidgetZ(int z) => RtPreviewDll.SetWidgetZ(Id, z);

        public void SetWidgetSelect(bool select = true) => RtPreviewDll.SetWidgetSelect(Id, select);

        public void StartPreview() => RtPreviewDll.StartPreview(Id);

        public void SetWidgetDuration(long duration) => RtPreviewDll.SetWidgetDuration(Id, duration);

        public virtual void Dispose()
        {
            // Zeroing Id after the destroy makes any later Dispose return here instead of
            // destroying the object twice.
            if (Id == IntPtr.Zero) return;
            RtPreviewDll.DestroyWidget(Id);
            Id = IntPtr.Zero;
        }

        /// <summary>
        /// 预览回报的播放时长写回对应控件数据；找不到控件或时长无效时返回 null
        /// </summary>
        public static WidgetData UpdateWidgetDuration(DurationCallbackData callbackData)
        {
            // Zero or negative durations are ignored, so a report of 0 ms leaves the widget's
            // stored duration unchanged.
            if (callbackData == null || callbackData.Duration <= 0) return null;
            // The report's Id is first matched against native ids, and the cast yields null for a
            // container. Example: an Id equal to a container's native id finds that container, the
            // cast gives null, and the lookup retries with the Id as a widget uuid.
            var preview = PreviewManager.Instance.GetWidgetPreviewById(callbackData.Id) as WidgetPreviewBase
                          ?? PreviewManager.Instance.GetWidgetPreview(callbackData.Id);
            if (preview?.Widget == null) return null;
            preview.Widget.Duration = callbackData.Duration;
            return preview.Widget;
        }
    }
}
