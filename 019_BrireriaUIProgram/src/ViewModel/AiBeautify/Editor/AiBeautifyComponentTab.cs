namespace Brireria.UI.Program.ViewModel.AiBeautify.Editor;

/// <summary>编辑器左侧组件面板的标签页。</summary>
public enum AiBeautifyComponentTab
{
    /// <summary>媒体（图片）。</summary>
    Media,

    /// <summary>文本组件。</summary>
    Text
}
