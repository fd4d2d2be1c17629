/*
 * Page duration as a TimeSpan; setting it can fail and report an error code.
 */
namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>编辑器属性面板使用的页时长（<see cref="TimeSpan"/>）。</summary>
public interface IAiBeautifyPageDurationAdapter
{
    TimeSpan CurrentDuration { get; }

    event EventHandler? DurationChanged;

    bool TrySetDuration(TimeSpan duration, out string errorCode);
}
