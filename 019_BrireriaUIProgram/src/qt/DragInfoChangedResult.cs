namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 资源拖入渲染窗口后窗口信息变化的回调数据
    /// </summary>
    public class DragInfoChangedResult
    {
        /// <summary>
        /// 窗口 uuid
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 松开时窗口的位置大小
        /// </summary>
        public WidgetLayout Released { get; set; }

        /// <summary>
        /// 按下时窗口的位置大小
        /// </summary>
        public WidgetLayout Pressed { get; set; }
    }
}
