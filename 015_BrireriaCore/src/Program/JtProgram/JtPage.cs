/*
 * Holds one traffic-protocol page: its duration and the widgets placed on it.
 */
namespace Brireria.Core.Program.JtProgram;

/// <summary>
/// 交通协议节目项（一页）：Duration 与组件时长同单位（毫秒 / 100）
/// </summary>
public class JtPage
{
    public long Duration { get; set; }

    public List<JtWidgetContainer> Widgets { get; } = new();
}
