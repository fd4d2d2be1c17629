/*
 * Keeps a process-wide set of session-locked playlist uuids, stored as keys of a concurrent
 * dictionary whose byte values are unused. It combines this set with an optional external lock
 * query to decide whether list copy and drag are enabled. The state lives only in memory.
 */
using System.Collections.Concurrent;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>进入 AI 美化/解锁后设置会话锁，使 TreeView 节目列表二次编辑失效（进程内，重启清空）。</summary>
public static class AiBeautifyListLockHelper
{
    /// <summary>
    /// The ordinal comparer makes matching case-sensitive, and uuids are not trimmed, so callers
    /// must pass the same exact string when locking and unlocking.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _sessionLocks =
        new(StringComparer.Ordinal);

    /// <summary>有业务锁 hasLocking=true 时复制/拖拽失效。</summary>
    public static bool ComputeEnabled(bool hasLocking) => !hasLocking;

    /// <summary>进入 AI 美化成功后设为已改造（只读）；退出时调用 locked=false。</summary>
    public static void SetSessionLock(string playListUuid, bool locked)
    {
        // Blank uuids are ignored. Locking twice is harmless, and unlocking an unknown uuid is a
        // no-op.
        if (string.IsNullOrWhiteSpace(playListUuid))
            return;
        if (locked)
            _sessionLocks[playListUuid] = default;
        else
            _sessionLocks.TryRemove(playListUuid, out _);
    }

    public static bool HasSessionLock(string playListUuid) =>
        !string.IsNullOrWhiteSpace(playListUuid) && _sessionLocks.ContainsKey(playListUuid);

    /// <summary>
    /// 节目是否处于锁定：有会话锁，或 lockSource（另一处业务锁的查询，可为 null）对该节目答是
    /// </summary>
    public static bool TryQueryHasLocking(string playListUuid, Func<string, bool>? lockSource) =>
        HasSessionLock(playListUuid) || (lockSource?.Invoke(playListUuid) ?? false);

    /// <summary>
    /// Both clear methods drop every lock, including locks of playlists still open.
    /// </summary>
    public static void ClearAllSessionLocksForTests() => _sessionLocks.Clear();

    public static void ClearAllStaleSessionLocks() => _sessionLocks.Clear();
}
