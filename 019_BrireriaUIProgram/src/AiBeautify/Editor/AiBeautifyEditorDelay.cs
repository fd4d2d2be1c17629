/*
 * Production delay that waits with Task.Delay; a cancelled token ends the wait with a
 * TaskCanceledException.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>基于 <see cref="Task.Delay(TimeSpan, CancellationToken)"/> 的延时。</summary>
public sealed class AiBeautifyEditorDelay : IAiBeautifyEditorDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
