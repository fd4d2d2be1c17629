namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>触发 HTML 编辑器保存（导出）的原因。</summary>
public enum HtmlEditorPersistReason
{
    /// <summary>用户保存。</summary>
    Save,

    /// <summary>发布前。</summary>
    Publish,

    /// <summary>导出节目前。</summary>
    Export,

    /// <summary>切出编辑器（保存后销毁会话）。</summary>
    Switch,

    /// <summary>切换页面。</summary>
    SwitchPage,

    /// <summary>切换节目。</summary>
    SwitchProgram,

    /// <summary>关闭。</summary>
    Close
}
