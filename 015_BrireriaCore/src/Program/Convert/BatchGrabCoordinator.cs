/*
 * Lets one caller per key do a piece of work while other callers block until it signals
 * completion. Every caller shares one process-wide gate map. A caller that gets true from TryBegin
 * must later call Complete. A caller that gets false waits on the returned handle or through Wait.
 * Gates stay in the map after Complete, so later callers for that key return at once.
 */
using System.Collections.Concurrent;

namespace Brireria.Core.Program.Convert;

/// <summary>
/// 同一播单节目首次写入资源、iconPlayData 时，其余播单线程阻塞等待，避免重复 OCR。
/// </summary>
internal sealed class BatchGrabCoordinator
{
    public static BatchGrabCoordinator Shared { get; } = new();

    private sealed class Gate
    {
        public ManualResetEventSlim Done { get; } = new(false);
    }

    private readonly ConcurrentDictionary<string, Gate> _gates = new(StringComparer.Ordinal);

    /// <summary>
    /// Joins the two ids with a pipe; for example, batch "b1" and playlist "p2" give "b1|p2".
    /// </summary>
    public static string MakeKey(string batchId, string playListUuid) =>
        batchId + "|" + playListUuid;

    /// <summary>若 true：当前线程为工作方，须在结束后调用 <see cref="Complete"/>；若 false：调用方应 <see cref="Wait"/>。</summary>
    public bool TryBegin(string key, out ManualResetEventSlim? waitHandle)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var g = new Gate();
        if (_gates.TryAdd(key, g))
        {
            waitHandle = null;
            return true;
        }

        waitHandle = _gates[key].Done;
        return false;
    }

    public void Wait(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // An unknown key means there is nothing to wait for, so the call returns at once.
        if (!_gates.TryGetValue(key, out var g))
            return;
        g.Done.Wait(cancellationToken);
    }

    public void Complete(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (_gates.TryGetValue(key, out var g))
        {
            g.Done.Set();
        }
    }
}
