/*
 * Rectangle-change data read from renderer JSON into public fields. The Num properties return the
 * same values under other names.
 */
namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览中窗口/控件位置大小变化的回调数据（DataContractJsonSerializer 按字段名读取）
    /// </summary>
    public class PreviewWidgetRect
    {
        public string id;
        public double x;
        public double y;
        public double width;
        public double height;
        public bool isDrag;

        public double xNum => x;
        public double yNum => y;
        public double widthNum => width;
        public double heightNum => height;
    }
}
