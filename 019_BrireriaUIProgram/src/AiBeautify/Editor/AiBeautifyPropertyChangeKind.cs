/*
 * Four text properties that a property-panel edit can target.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>属性面板中编辑的文本属性。</summary>
public enum AiBeautifyPropertyChangeKind
{
    Text,
    FontFamily,
    FontSize,
    TextColor
}
