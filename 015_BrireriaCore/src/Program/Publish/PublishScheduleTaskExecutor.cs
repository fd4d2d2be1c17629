/*
 * Publishes a schedule to one device as a task-center task. ExecuteAsync reads the stored task
 * content, and ExecuteWithPlayLists passes it to Publish.PublishSchedule with a progress callback
 * and a result callback. Progress is mapped to an overall percentage through the shared
 * PublishUtils range table. The outcome reaches the caller only through onUpdateStatusProgress. No
 * tracking point is sent on this path.
 */
namespace Brireria.Core.Program.Publish;

using System;
using System.Collections.Generic;
using brireria.Core.Device.Control.Publish;
using Brireria.Base.Log;
using Core.Program.Model.Data;
using Brireria.Core.TaskCenter;
using Brireria.Base.Utils.Helper;

public class PublishScheduleTaskExecutor : ITaskExecutor
{
    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus Status, int Progress,string FailedMessage)> onUpdateStatusProgress)
    {
        NLogHelper.LogInfo($"Executing task start {task.TaskId} of type {task.TaskType} TaskName {task.TaskName}...");
        CustomTask taskEntity = TaskCenterDB.Instance.QueryTaskByGuid(task.TaskId);
        // A missing task record ends the task with RunError and the localized generic message,
        // without calling PublishSchedule.
        if (taskEntity == null)
        {
            NLogHelper.LogError($"Executing QueryTaskByGuid Failed start {task.TaskId} of type {task.TaskType} TaskName {task.TaskName}...");
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0,ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
            return;
        }
        // The task-center path passes no play list overrides, so PublishSchedule receives null for
        // them.
        ExecuteWithPlayLists(
            task,
            taskEntity.TaskContent,
            onUpdateStatusProgress,
            null);
    }
    
    public void ExecuteWithPlayLists(
        TaskMetadata task,
        string scheduleJson,
        Action<(CustomTaskStatus Status, int Progress, string FailedMessage)> onUpdateStatusProgress,
        IReadOnlyList<PlayListData>? playListOverrides = null)
    {
        if (string.IsNullOrWhiteSpace(scheduleJson))
        {
            NLogHelper.LogError(LogModuleType.Others, "ExecuteWithPlayLists empty json TaskId=" + task.TaskId);
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
            return;
        }

        // 调用节目预处理接口
        var result = Publish.PublishSchedule(
            scheduleJson,
            task.DeviceSn,
            task.Cts,
            (taskStatus, progress) =>
            {
                // The stage picks its band, TranscodingProgram 0 to 30 or TransferingFile 30 to
                // 100, and the result is truncated to an int.
                double overallProgress = ITaskExecutor.CalculateOverallProgress(
                    taskStatus,
                    progress,
                    PublishUtils.GetProgressRange());
                onUpdateStatusProgress?.Invoke((taskStatus, (int)overallProgress, ""));
            },
            resultData =>
            {
                // 根据回调结果更新任务状态和进度
                bool success = resultData.IsSuccess;
                // The reason prefers OriginalMessage, then the text of Data, then an empty string.
                // For example, a result with no OriginalMessage and a non-null Data yields Data's
                // ToString text.
                string reason = resultData?.OriginalMessage ?? resultData?.Data?.ToString() ?? string.Empty;

                NLogHelper.LogDebug(LogModuleType.Others,
                    $"PublishTaskExecutor TaskId={task.TaskId} DeviceSn={task.DeviceSn} result: IsSuccess={resultData.IsSuccess} " +
                    $"Code={resultData.Code} Message={resultData.Message} OriginalMessage={resultData.OriginalMessage} " +
                    $"Data={(resultData.Data == null ? "null" : resultData.Data.ToString())}");
                if (success)
                {
                    NLogHelper.LogInfo(LogModuleType.Others, "PublishTaskExecutor TaskId=" + task.TaskId + " 执行成功。");
                    onUpdateStatusProgress?.Invoke((CustomTaskStatus.Succeeded, 0, ""));
                    return;
                }
                else
                {
                    NLogHelper.LogError(LogModuleType.Others, "PublishTaskExecutor TaskId=" + task.TaskId + " 执行失败。");
                    onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, reason));
                    return;
                }
            },
            task.BatchId,
            playListOverrides);

        // A false return from PublishSchedule is reported as RunError with the generic localized
        // message, not a reason from the result.
        if (!result)
        {
            NLogHelper.LogError(LogModuleType.Others, $"Executing task RunError {task.TaskId} of type {task.TaskType} TaskName {task.TaskName}...");
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
        }
    }
}
