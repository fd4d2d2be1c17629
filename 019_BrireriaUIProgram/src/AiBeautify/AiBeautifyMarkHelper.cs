/*
 * After save or publish, marks all AI beautify pages of a playlist. It then queues materialization
 * of that playlist and tracks the resulting task in a static list guarded by a lock. Each task
 * removes itself from the list when it ends, so WhenAllMaterializeAsync awaits only tasks still
 * pending.
 */
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 系统页保存/完成节目后调用：将业务 AI 美化全部标记为已保存/已发布（进入/退出 AI 不标记）。
/// </summary>
public static class AiBeautifyMarkHelper
{
    private static readonly List<Task> PendingMaterializeTasks = [];
    private static readonly object PendingMaterializeLock = new();

    /// <summary>保存或发布节目后：标记已完成并排队 AI 效果 MP4 落盘（UI 进度见 Materialize 订阅）。</summary>
    public static bool TryMarkAllAfterSaveOrPublish(
        string playListUuid,
        Func<string, bool>? markAll = null)
    {
        if (string.IsNullOrWhiteSpace(playListUuid))
            return false;
        // Without an injected delegate or a PageCommand service, the result is false, so nothing
        // is queued.
        Func<string, bool> mark = markAll
            ?? (id => AiBeautifyServices.PageCommand?.MarkAllSavedOrPublished(id) ?? false);
        // The trimmed id is used for both marking and materialization.
        var id = playListUuid.Trim();
        var ok = mark(id);
        NLogHelper.LogInfo(
            LogModuleType.Register,
            $"【AiBeautify】MarkAll after save/publish pl={id} ok={ok}");
        // When the Materialize service is null, a completed task is tracked and its continuation
        // removes it at once.
        if (ok)
            TrackMaterializeTask(
                AiBeautifyServices.Materialize?.MaterializeMarkedPlayListQueuedAsync(id)
                ?? Task.CompletedTask);
        return ok;
    }

    private static void TrackMaterializeTask(Task task)
    {
        lock (PendingMaterializeLock)
            PendingMaterializeTasks.Add(task);
        // The continuation runs whether the task succeeded, faulted or was cancelled, and it
        // removes the task by reference.
        _ = task.ContinueWith(t =>
        {
            lock (PendingMaterializeLock)
                PendingMaterializeTasks.Remove(t);
        }, TaskScheduler.Default);
    }

    public static Task WhenAllMaterializeAsync()
    {
        Task[] tasks;
        // The copy is taken under the lock, so tasks added after this call are not awaited.
        // Task.WhenAll faults if any tracked task faulted.
        lock (PendingMaterializeLock)
            tasks = PendingMaterializeTasks.ToArray();
        return tasks.Length == 0 ? Task.CompletedTask : Task.WhenAll(tasks);
    }
}
