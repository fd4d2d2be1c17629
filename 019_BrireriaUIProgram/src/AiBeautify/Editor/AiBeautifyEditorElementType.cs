namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>HTML 编辑器中的元素类型。</summary>
public enum AiBeautifyEditorElementType
{
    /// <summary>无选中。</summary>
    None,

    /// <summary>图片。</summary>
    Image,

    /// <summary>文本。</summary>
    Text
}
