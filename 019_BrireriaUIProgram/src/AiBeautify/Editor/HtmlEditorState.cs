namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>HTML 编辑器会话状态。</summary>
public enum HtmlEditorState
{
    /// <summary>无会话。</summary>
    Unloaded,

    /// <summary>生成运行副本中。</summary>
    Preparing,

    /// <summary>native 创建中，等待 editor.ready。</summary>
    Loading,

    /// <summary>已就绪，无未保存修改。</summary>
    Clean,

    /// <summary>有未保存修改。</summary>
    Dirty,

    /// <summary>导出保存中。</summary>
    Exporting,

    /// <summary>加载失败。</summary>
    Failed,

    /// <summary>宿主已释放。</summary>
    Disposed
}
