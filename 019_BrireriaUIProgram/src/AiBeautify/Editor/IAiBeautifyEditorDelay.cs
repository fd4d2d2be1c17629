/*
 * A single awaitable wait that takes a token for abandoning it.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>编辑器防抖延时（测试可替换）。</summary>
public interface IAiBeautifyEditorDelay
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
