/*
 * Wraps one native preview widget inside a container window. The constructor either asks
 * RtPreviewDll to create the widget from the JSON-serialized WidgetData, or looks up a widget the
 * renderer already created, by uuid. It stores the returned handle in Id, and every later call,
 * including InitWidget, addresses the native widget through that Id.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 窗口中的一个控件（图片、视频、文本……）
    /// </summary>
    public abstract class WidgetPreviewBase : MediaWidgetBase
    {
        public WidgetData Widget { get; }

        /// <summary>
        /// 所在窗口的原生 id
        /// </summary>
        public IntPtr ContainerId { get; }

        public override Layout ContainerLayout => Widget.Layout;

        /// <param name="isCreate">false 时控件已由渲染器创建（拖放落入），按 uuid 取其 id</param>
        protected WidgetPreviewBase(IntPtr containerId, WidgetData widget, bool isCreate)
        {
            Widget = widget;
            ContainerId = containerId;
            var uuid = widget.Uuid.ToString();
            // Both branches key the native widget by the same uuid string, so the data's Uuid must
            // be set before construction.
            Id = isCreate
                ? RtPreviewDll.CreateWidget(containerId, widget.Type, uuid, JsonConvert.SerializeObject(widget))
                : RtPreviewDll.FindWidget(uuid);
            // Writes the handle back so that the WidgetData itself carries the native id as well.
            widget.widgetId = Id;
        }

        /// <summary>
        /// 以当前控件数据重新初始化原生控件
        /// </summary>
        public void InitWidget() => RtPreviewDll.InitWidget(Id, JsonConvert.SerializeObject(Widget));
    }
}
