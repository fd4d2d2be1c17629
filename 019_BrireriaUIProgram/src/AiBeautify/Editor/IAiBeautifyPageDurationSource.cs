namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>当前页播放时长的数据源（毫秒）。</summary>
public interface IAiBeautifyPageDurationSource
{
    /// <summary>当前页时长（毫秒）；无值时为 null。</summary>
    long? CurrentDurationMilliseconds { get; }

    /// <summary>当前页或其时长变化。</summary>
    event EventHandler? DurationChanged;

    /// <summary>写入当前页时长；失败时给出错误码。</summary>
    bool TrySetDurationMilliseconds(long duration, out string? errorCode);
}
