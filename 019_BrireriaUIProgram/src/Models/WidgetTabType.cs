namespace Brireria.UI.Program.Models;

/// <summary>
/// 组件所属的底部标签页
/// </summary>
public enum WidgetTabType
{
    Media,
    Text,
    Widget
}
