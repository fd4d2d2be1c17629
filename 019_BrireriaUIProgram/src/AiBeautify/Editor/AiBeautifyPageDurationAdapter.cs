/*
 * Wraps a duration source that works in nullable milliseconds and exposes it to callers as
 * TimeSpan. Reads turn a missing value into zero, and writes are range-checked before being
 * converted back to milliseconds. The source's change event is re-raised with this adapter as
 * sender. The constructor subscribes to that event, and the subscription lasts until Dispose runs.
 */
using System;

namespace Brireria.UI.Program.AiBeautify.Editor;

/// <summary>编辑器页时长适配器。</summary>
/// <remarks>实现 <see cref="IAiBeautifyPageDurationAdapter" />，将编辑器状态接口适配到播放列表数据源。
/// 内部按毫秒访问当前时长和写入更新路径；管理器仍然只看到 <see cref="TimeSpan" />。</remarks>
public sealed class AiBeautifyPageDurationAdapter : IAiBeautifyPageDurationAdapter, IDisposable
{
    /// <summary>最小时长 1 秒。</summary>
    private static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(1);
    /// <summary>最大时长 23:59:59。</summary>
    private static readonly TimeSpan MaximumDuration = new(23, 59, 59);

    private readonly IAiBeautifyPageDurationSource _source;
    /// <summary>
    /// Makes Dispose run the unsubscribe only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 当前页时长；数据源无值时为零。
    /// </summary>
    public TimeSpan CurrentDuration => TimeSpan.FromMilliseconds(_source.CurrentDurationMilliseconds ?? 0);

    /// <summary>
    /// 时长变化通知。
    /// </summary>
    public event EventHandler? DurationChanged;

    /// <summary>
    /// 写入前检查时长范围，再交给数据源写入。
    /// </summary>
    public bool TrySetDuration(TimeSpan duration, out string errorCode)
    {
        // Both bounds are inclusive: exactly 1 second or 23:59:59 passes, while 999 ms or 24:00:00
        // fails. A zero duration, which is what CurrentDuration reports when the source has no
        // value, is also rejected here.
        if (duration < MinimumDuration || duration > MaximumDuration)
        {
            errorCode = "DURATION_OUT_OF_RANGE";
            return false;
        }

        // The cast drops fractional milliseconds, so 1000.7 ms is written as 1000. Within the
        // range the value is at most 86,399,000, so the checked conversion cannot overflow. On
        // this path the error code comes from the source.
        return _source.TrySetDurationMilliseconds(checked((long)duration.TotalMilliseconds), out errorCode);
    }

    /// <summary>构造器注入数据源，并订阅时长变化通知。</summary>
    /// <param name="source">数据源；为 null 抛出 <see cref="ArgumentNullException" />。</param>
    public AiBeautifyPageDurationAdapter(IAiBeautifyPageDurationSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        // The handler re-raises the event so listeners see the adapter, not the source, as sender.
        _source.DurationChanged += OnSourceDurationChanged;
    }

    /// <summary>取消对数据源的订阅。幂等。</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so any later call returns before touching the source.
        _disposed = true;
        _source.DurationChanged -= OnSourceDurationChanged;
    }

    /// <summary>转发来自数据源的 <see cref="IAiBeautifyPageDurationSource.DurationChanged" />。</summary>
    private void OnSourceDurationChanged(object? sender, EventArgs e) => DurationChanged?.Invoke(this, EventArgs.Empty);
}
