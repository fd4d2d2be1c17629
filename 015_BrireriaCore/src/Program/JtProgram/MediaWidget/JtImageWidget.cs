namespace Brireria.Core.Program.JtProgram.MediaWidget
{
    /// <summary>
    /// 交通协议的图片组件：协议文本为两行（以 "\r\n" 分隔），编辑器的协议列表按两行显示。
    /// 具体的图片行由节目转换给出。
    /// </summary>
    public abstract class JtImageWidget : JtWidgetContainer
    {
    }
}
