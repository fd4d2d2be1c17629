/*
 * Carries one failed editor command result to event handlers; the result is fixed at construction.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>编辑器命令失败（取消与过期上下文除外）。</summary>
public sealed class AiBeautifyEditorCommandFailedEventArgs : EventArgs
{
    public AiBeautifyEditorCommandFailedEventArgs(HtmlEditorCommandResult result)
    {
        Result = result;
    }

    /// <summary>失败的命令结果。</summary>
    public HtmlEditorCommandResult Result { get; }
}
