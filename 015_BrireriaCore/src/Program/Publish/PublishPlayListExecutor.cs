/*
 * Publishes one play list to one device as a task-center task. ExecuteAsync loads the stored task
 * record and hands its content to ExecuteWithContent, which calls Publish.PublishPlaylist with a
 * progress callback and a result callback. Progress is mapped to an overall percentage through the
 * shared PublishUtils range table. The result callback reports success or failure and then sends a
 * tracking point. Every outcome reaches the caller only through onUpdateStatusProgress, which may
 * be null.
 */
namespace Brireria.Core.Program.Publish;

using System;
using Newtonsoft.Json;
using brireria.Core.Device.Control.Publish;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish.Enum;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using brireria.Core.Device;
using Core.Program.Model.Data;
using Brireria.Core.TaskCenter;

public class PublishPlayListExecutor : ITaskExecutor
{


    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus Status, int Progress,string FailedMessage)> onUpdateStatusProgress)
    {
        NLogHelper.LogInfo($"Executing task start {task.TaskId} of type {task.TaskType} TaskName {task.TaskName}...");
        // The record is found by the metadata's TaskId, and its TaskContent is used as the play
        // list JSON.
        CustomTask  taskEntity =   TaskCenterDB.Instance.QueryTaskByGuid(task.TaskId);
        if (taskEntity == null)
        {
            NLogHelper.LogError($"Executing QueryTaskByGuid Failed start {task.TaskId} of type {task.TaskType} TaskName {task.TaskName}...");
            // A missing record ends the task here with RunError, progress 0 and the localized
            // generic error text, and nothing is published.
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
            return;
        }
        ExecuteWithContent(task, taskEntity.TaskContent, onUpdateStatusProgress);
    }
    
    public void ExecuteWithContent(TaskMetadata task, string playListJson, Action<(CustomTaskStatus Status, int Progress, string FailedMessage)> onUpdateStatusProgress)
    {
        if (string.IsNullOrWhiteSpace(playListJson))
        {
            NLogHelper.LogError(LogModuleType.Others, $"ExecuteWithContent empty json TaskId={task.TaskId}");
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
            return;
        }

        // 调用节目预处理接口
        var result = Publish.PublishPlaylist(
            playListJson,
            task.DeviceSn,
            task.Cts,
            (taskStatus, progress) =>
            {
                // The reported stage selects its band in the range table: TranscodingProgram
                // covers 0 to 30 and TransferingFile covers 30 to 100. The result is truncated to
                // an int and sent with an empty failure message.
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

                // 失败原因：优先使用 OriginalMessage（HTTP 层原始 body），
                // 其次使用 Data（业务层返回的内容），
                // 最后使用 string.Empty。
                string reason = resultData?.OriginalMessage ?? resultData?.Data?.ToString() ?? string.Empty;

                NLogHelper.LogDebug(LogModuleType.Others,
                    $"PublishTaskExecutor TaskId={task.TaskId} DeviceSn={task.DeviceSn} result: IsSuccess={resultData.IsSuccess} " +
                    $"Code={resultData.Code} Message={resultData.Message} OriginalMessage={resultData.OriginalMessage} Data={(resultData.Data == null ? "null" : resultData.Data.ToString())}");

                // The final status is sent before the tracking work below, so a failure there
                // cannot change what the task center sees.
                if (success)
                {
                    NLogHelper.LogInfo(LogModuleType.Others, $"PublishTaskExecutor TaskId={task.TaskId} 执行成功。");
                    onUpdateStatusProgress?.Invoke((CustomTaskStatus.Succeeded, 0,""));
                }
                else
                {
                    NLogHelper.LogError(LogModuleType.Others, $"PublishTaskExecutor TaskId={task.TaskId} 执行失败。");
                    onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, reason));
                }

                // 追踪点埋点（成功 / 失败均上报）
                try
                {
                    // The JSON is parsed a second time only to get Name and Uuid; a null result
                    // turns both into empty strings.
                    var playListData = Newtonsoft.Json.JsonConvert.DeserializeObject<PlayListData>(playListJson);
                    DeviceModel? deviceModel = null;
                    // deviceModel stays null if no device matches the serial number, which leaves
                    // the model id empty and the terminal type as AdvertisingMachine.
                    DeviceManager.Instance.QueryDeviceModelsBySn(task.DeviceSn, ref deviceModel);

                    var operationType = PublishOperationType.PublishProgram;
                    // The publish counts as a batch only when more than one upload-publish record
                    // shares this BatchId. Three devices in one batch give 3 and
                    // BatchPublishProgram, while a lone matching record gives 1 and keeps
                    // PublishProgram.
                    if (!string.IsNullOrEmpty(task.BatchId) &&
                        TaskCenterDB.Instance.CountTasks(
                            r => r.BatchId == task.BatchId &&
                                 (r.TaskType == TaskCenter.TaskCenterType.UploadPublishTask ||
                                  r.TaskType == TaskCenter.TaskCenterType.UploadPublishMultipleTask)) > 1)
                    {
                        operationType = PublishOperationType.BatchPublishProgram;
                    }

                    TrackingPointManager.Instance.TryTrackPublish(operationType, () =>
                    {
                        // Only DigitalWhiteboard devices report SignalMachine; every other type,
                        // and an unknown device, reports AdvertisingMachine.
                        TerminalType terminalType = deviceModel?.DeviceType == DeviceType.DigitalWhiteboard
                            ? TerminalType.SignalMachine
                            : TerminalType.AdvertisingMachine;
                        string terminalTypeStr = OperationTypeConverter.ToTerminalTypeString(terminalType);
                        string deviceSn = task.DeviceSn;
                        string programName = playListData?.Name ?? string.Empty;
                        string ITEM_code = playListData?.Uuid ?? string.Empty;
                        string ITEM_type = "节目";
                        bool isSuccess = success;
                        string filterGroupName = string.Empty;
                        string deviceModelId = deviceModel?.ModelId.ToString() ?? string.Empty;

                        return TrackingPointBuilder.BuildPublishProgramProperties(
                            operationType,
                            terminalTypeStr,
                            deviceSn,
                            programName,
                            ITEM_code,
                            ITEM_type,
                            isSuccess,
                            reason,
                            filterGroupName,
                            deviceModelId
                        );
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions from parsing, lookup, counting or tracking are logged and
                    // swallowed, because the status was already reported.
                    NLogHelper.LogError(LogModuleType.Others, $"发送发布节目埋点失败: TaskId={task.TaskId}", ex);
                }
            },
            SolutionType.DISCOVER,
            task.BatchId);

        // A false return from PublishPlaylist is reported as RunError with the generic localized
        // message rather than a reason from the result.
        if (!result)
        {
            NLogHelper.LogError(LogModuleType.Others, $"Executing task RunError {task.TaskId} of type {task.TaskType} TaskName {task.TaskName}...");
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError")));
        }
    }
}
