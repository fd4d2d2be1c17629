/*
 * Base for traffic-protocol widgets: JtProgram sets Uuid, the pixel rectangle and Z, then calls
 * ToTrafficModel and later ToTrafficProtocol for its lines.
 */
namespace Brireria.Core.Program.JtProgram;

/// <summary>
/// 交通协议组件基类：X/Y/W/H 为所在窗口的像素位置，Z 为窗口层级，协议行以 Z 区分同页组件
/// </summary>
public abstract class JtWidgetContainer : IJtTranslator
{
    public Guid Uuid { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public int Z { get; set; }

    public abstract JtTranslatorCode ToTrafficModel<T>(T translateData);

    public abstract string ToTrafficProtocol();
}
