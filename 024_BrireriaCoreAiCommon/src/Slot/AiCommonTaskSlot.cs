namespace Brireria.Core.AiCommon.Slot;

/// <summary>
/// 全核共享 AI 任务槽位：同一时刻只允许一个 AI 任务在飞。
/// </summary>
public sealed class AiCommonTaskSlot
{
    public static AiCommonTaskSlot Instance { get; } = new();

    private int _held;

    /// <summary>是否有 AI 任务占用槽位。</summary>
    public bool IsHeld => Volatile.Read(ref _held) == 1;

    /// <summary>槽位空闲则占用并返回 true，否则返回 false。</summary>
    public bool TryAcquire() => Interlocked.CompareExchange(ref _held, 1, 0) == 0;

    public void Release() => Volatile.Write(ref _held, 0);
}
