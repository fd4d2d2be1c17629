/*
 * Runs the revert only after the editor discard: a null discard delegate goes straight to the
 * revert, and a false discard stops before it. The result says whether the revert ran.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>
/// AiBeautify 撤回改动在发出 revert 命令前必须先冻结编辑器。
/// </summary>
internal static class AiBeautifyRevertWorkflow
{
    /// <summary>
    /// 先丢弃编辑器，再执行 revert 命令；丢弃失败时不执行 revert。
    /// </summary>
    public static async Task<bool> ExecuteAsync(
        Func<CancellationToken, Task<bool>>? discardHtmlEditorAsync,
        Action revertToOriginal,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(revertToOriginal);

        // ConfigureAwait(true) resumes on the captured context, so the revert runs there.
        if (discardHtmlEditorAsync != null &&
            !await discardHtmlEditorAsync(cancellationToken).ConfigureAwait(true))
        {
            return false;
        }

        // 必须在编辑器丢弃之后执行，防止迟到的编辑器回报覆盖撤回结果。
        revertToOriginal();
        return true;
    }
}
