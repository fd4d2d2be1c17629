/*
 * Narrow session view for the editor panel: it can check for an active editor and its session id,
 * send commands asynchronously, and subscribe to ready, selection and failure events.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>编辑器面板所见的 HTML 编辑器会话。</summary>
public interface IAiBeautifyHtmlEditorSession
{
    /// <summary>编辑器就绪。</summary>
    event EventHandler? Ready;

    /// <summary>编辑器选区变化。</summary>
    event EventHandler<RtPreviewCefEvent>? SelectionChanged;

    /// <summary>加载失败。</summary>
    event EventHandler<HtmlEditorLoadResult>? Failed;

    bool HasActiveEditor { get; }

    string? SessionId { get; }

    Task<HtmlEditorCommandResult> SendCommandAsync(HtmlEditorCommand command, CancellationToken cancellationToken);
}
