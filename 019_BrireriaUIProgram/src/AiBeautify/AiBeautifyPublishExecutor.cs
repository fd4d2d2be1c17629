using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 节目发布任务：发布前把已美化的页替换为整页美化图（<see cref="AiBeautifyRasterizer"/>），再交给节目发布执行器。
/// </summary>
public sealed class AiBeautifyPublishExecutor : ITaskExecutor
{
    private readonly PublishPlayListExecutor _inner;
    private readonly AiBeautifyRasterizer _rasterizer;

    public AiBeautifyPublishExecutor(PublishPlayListExecutor inner, AiBeautifyRasterizer rasterizer)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _rasterizer = rasterizer ?? throw new ArgumentNullException(nameof(rasterizer));
    }

    /// <summary>
    /// Runs on the thread pool, since rasterizing may wait for a page capture. A missing task row
    /// or a rasterize failure ends the task with RunError; nothing is published then.
    /// </summary>
    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus Status, int Progress, string FailedMessage)> onUpdateStatusProgress)
    {
        _ = Task.Run(() =>
        {
            var entity = TaskCenterDB.Instance.QueryTaskByGuid(task.TaskId);
            if (entity == null)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Publish task missing TaskId={task.TaskId}");
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
                return;
            }

            string playListJson;
            try
            {
                playListJson = _rasterizer.RasterizePlayListJson(entity.TaskContent, task.Cts.Token);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Publish rasterize failed TaskId={task.TaskId}", ex);
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ex.Message));
                return;
            }

            // Nothing awaits this pool task, so a throw inside the publish (a cancel during text
            // render, for example) ends the task with RunError here, as a rasterize failure does.
            try
            {
                _inner.ExecuteWithContent(task, playListJson, onUpdateStatusProgress);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Publish failed TaskId={task.TaskId}", ex);
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ex.Message));
            }
        });
    }
}
