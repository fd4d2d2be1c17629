using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 排期发布任务：排期内各节目的已美化页先栅格化为整页美化图，再以节目覆盖交给排期发布执行器。
/// </summary>
public sealed class AiBeautifyPublishScheduleExecutor : ITaskExecutor
{
    private readonly PublishScheduleTaskExecutor _inner;
    private readonly AiBeautifyRasterizer _rasterizer;

    public AiBeautifyPublishScheduleExecutor(PublishScheduleTaskExecutor inner, AiBeautifyRasterizer rasterizer)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _rasterizer = rasterizer ?? throw new ArgumentNullException(nameof(rasterizer));
    }

    /// <summary>
    /// Runs on the thread pool like the playlist executor. With no playlists resolved for the
    /// device, the schedule is published without overrides.
    /// </summary>
    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus Status, int Progress, string FailedMessage)> onUpdateStatusProgress)
    {
        _ = Task.Run(() =>
        {
            var entity = TaskCenterDB.Instance.QueryTaskByGuid(task.TaskId);
            if (entity == null)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Publish schedule task missing TaskId={task.TaskId}");
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
                return;
            }

            string scheduleJson;
            IReadOnlyList<Brireria.Core.Program.Model.Data.PlayListData> playLists;
            try
            {
                (scheduleJson, playLists) = _rasterizer.RasterizeScheduleWithOverrides(entity.TaskContent, task.DeviceSn, task.Cts.Token);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Publish schedule rasterize failed TaskId={task.TaskId}", ex);
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ex.Message));
                return;
            }

            // Nothing awaits this pool task, so a throw inside the publish (a cancel during text
            // render, for example) ends the task with RunError here, as a rasterize failure does.
            try
            {
                _inner.ExecuteWithPlayLists(task, scheduleJson, onUpdateStatusProgress, playLists.Count > 0 ? playLists : null);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Publish schedule failed TaskId={task.TaskId}", ex);
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ex.Message));
            }
        });
    }
}
