/*
 * Two placement modes; Default has the same value as Center.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>插入内容的放置方式。</summary>
public enum HtmlEditorPlacementKind
{
    /// <summary>画布居中。</summary>
    Center,
    Default = Center,

    /// <summary>视口内指定点（拖放松手位置）。</summary>
    ViewportPoint
}
