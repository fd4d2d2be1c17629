/*
 * Schedules background tasks through a single consumer loop and runs each one through the executor
 * registered for its type. Every status change is mirrored into a UI-bound collection, the task
 * database and message-center notifications. AddTask queues a task, persists it and shows it on
 * the UI thread. ProcessTasks dequeues the task, waits for one of the global slots and hands it to
 * ExecuteTaskAsync. The executor's callback then drives UpdateTaskStatusProgressToUI, and a
 * terminal status frees the slot and may trigger batch tracking. Shared collections are guarded by
 * lockObj, and the visible task list is changed on the UI dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Brireria.Core.TaskCenter.Models.Entity;
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Core.TaskCenter
{
    public abstract class AbstractTaskManager
    {
        /// <summary>
        /// Key under which the tip state is written to the shared preference file by
        /// SaveTaskCenterTipConfig.
        /// </summary>
        private const string ConfigKey_TaskCenterTip = "TaskCenter_Tip";
        public event EventHandler<TaskStatusChangedEventArgs>? TaskStatusChanged;

        protected readonly object lockObj = new object();
        /// <summary>
        /// Sizes _semaphore, so at most this many tasks hold a run slot at once; slots are taken in
        /// ProcessTasks and given back by the executor callback or the failure path.
        /// </summary>
        protected readonly int _maxConcurrentTasks = 5;
        protected readonly SemaphoreSlim _semaphore;
        protected readonly ObservableCollection<TaskMetadata> _allTasks = new ObservableCollection<TaskMetadata>();
        /// <summary>
        /// Unbounded queue consumed by the single ProcessTasks loop, so tasks are dequeued strictly
        /// in the order AddTask added them.
        /// </summary>
        protected readonly BlockingCollection<TaskMetadata> _taskQueue = new BlockingCollection<TaskMetadata>();
        /// <summary>
        /// Tasks that are queued but not yet added to _allTasks on the UI thread; RemoveTask clears
        /// an entry here so a late UI callback does not bring a removed task back.
        /// </summary>
        private readonly HashSet<TaskMetadata> _pendingUiAdds = new HashSet<TaskMetadata>();

        /// <summary>
        /// One single-slot semaphore per device serial number, created on first use and handed to
        /// ExecuteTaskAsync alongside the task.
        /// </summary>
        protected readonly ConcurrentDictionary<string, SemaphoreSlim> _deviceSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();
        protected readonly Dictionary<TaskType, ITaskExecutor> _executors = new Dictionary<TaskType, ITaskExecutor>();
        private readonly SemaphoreSlim _transcodingSemaphore = new SemaphoreSlim(1, 1);
        protected readonly TaskCenterDB _taskCenterDB = new TaskCenterDB();
        /// <summary>
        /// Last group progress published per task name, so unchanged percentages are not
        /// republished.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _taskGroupLastProgress = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Batch keys (batchId_taskName) whose combined result has already been tracked, so each
        /// multi-task batch is reported once.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _batchPublishScheduleTracked = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Loads persisted history before the consumer loop starts, so the task list is filled
        /// before any new task is processed.
        /// </summary>
        protected AbstractTaskManager()
        {
            _semaphore = new SemaphoreSlim(_maxConcurrentTasks);
            LoadTasksFromDatabase();
            Task.Run(ProcessTasks);
        }

        /// <summary>
        /// Blocks the calling thread, not asynchronously, until the single transcoding slot is
        /// free; each successful wait must be paired with ReleaseTranscoding, and a cancelled token
        /// throws OperationCanceledException.
        /// </summary>
        public void WaitForTranscodingAsync(CancellationToken cancellationToken)
        {
            _transcodingSemaphore.Wait(cancellationToken);
        }

        public void ReleaseTranscoding()
        {
            _transcodingSemaphore.Release();
        }

        /// <summary>
        /// The first executor registered for a type wins; later registrations for the same type are
        /// ignored without error.
        /// </summary>
        public void AddTaskExecutor(TaskType taskType, ITaskExecutor executor)
        {
            if (_executors.ContainsKey(taskType))
                return;

            _executors.Add(taskType, executor);
        }

        /// <summary>
        /// Failed is the status CancelTask sets on a task that is not executing, so a task
        /// cancelled while queued is dropped here.
        /// </summary>
        protected virtual bool ShouldSkipDequeuedTask(TaskMetadata task)
        {
            return task.TaskStatus == CustomTaskStatus.Failed;
        }

        /// <summary>
        /// Runs for the manager's lifetime on a pool thread; GetConsumingEnumerable blocks while
        /// the queue is empty and ends once Shutdown calls CompleteAdding.
        /// </summary>
        private async Task ProcessTasks()
        {
            foreach (var task in _taskQueue.GetConsumingEnumerable())
            {
                if (ShouldSkipDequeuedTask(task))
                {
                    NLogHelper.LogInfo($"Skip dequeued task, taskId={task.TaskId} status={task.TaskStatus}");
                    continue;
                }

                // The device semaphore is looked up here, before waiting for a global slot, so
                // every task for the same serial shares one instance.
                var deviceSemaphore = _deviceSemaphores.GetOrAdd(task.DeviceSn, _ => new SemaphoreSlim(1, 1));
                UpdateTaskStatusProgressToUI(task, CustomTaskStatus.Pending, 0);
                // Waits here while all global slots are taken; tasks stay shown as Pending until a
                // slot frees.
                await _semaphore.WaitAsync();
                // A task cancelled while it waited for a slot gives the slot back and is dropped.
                if (ShouldSkipDequeuedTask(task))
                {
                    NLogHelper.LogInfo($"Skip dequeued task, taskId={task.TaskId} status={task.TaskStatus}");
                    _semaphore.Release();
                    continue;
                }
                UpdateTaskStatusProgressToUI(task, CustomTaskStatus.Running, 0);
                // Started without awaiting so the loop can dequeue the next task at once; the slot
                // taken above is released later by ExecuteTaskAsync's callback or catch block.
                Task.Run(() => ExecuteTaskAsync(task, deviceSemaphore));
            }
        }

        /// <summary>
        /// Looks up the executor by task type and starts it with a callback that receives (status,
        /// progress, reason) tuples. Non-terminal updates only refresh the UI and database.
        /// Completed or Failed also runs batch tracking for PublishSchedule tasks, publishes the
        /// tip message, clears IsExecuting and releases the global slot. An executor must therefore
        /// eventually report a terminal status, or the slot stays taken.
        /// </summary>
        protected virtual async Task ExecuteTaskAsync(TaskMetadata task, SemaphoreSlim deviceSemaphore)
        {
            try
            {
                task.IsExecuting = true;
                if (_executors.TryGetValue(task.TaskType, out var executor))
                {
                    executor.ExecuteAsync(task, updateInfo =>
                    {
                        var (status, progress, reason) = updateInfo;
                        // Only logs; updates that arrive after a cancel request are still applied,
                        // so a cancelled executing task gets its final status from the executor
                        // itself.
                        if (task.Cts != null && task.Cts.IsCancellationRequested)
                        {
                            NLogHelper.LogInfo($"[PublishCancelTrace] executor callback after cancel, taskId={task.TaskId} type={task.TaskType} callbackStatus={status} progress={progress} uiStatus={task.TaskStatus} isExecuting={task.IsExecuting} reason={reason}");
                        }
                        if (status == CustomTaskStatus.Completed || status == CustomTaskStatus.Failed)
                        {
                            NLogHelper.LogDebug($"任务{task.TaskId}完成，任务状态{status}，任务进度{progress}，失败原因{reason}");
                            UpdateTaskStatusProgressToUI(task, status, progress, reason);
                            // Runs after the status update above has set this task's terminal
                            // status, so the batch check sees it as finished.
                            if (task.TaskType == TaskType.PublishSchedule && !string.IsNullOrEmpty(task.BatchId))
                            {
                                CheckBatchPublishScheduleResult(task.BatchId, task.TaskName);
                            }
                            var publishSuccess = status == CustomTaskStatus.Completed;
                            PublishMessage("TaskCenterTipMessage", publishSuccess);
                            task.IsExecuting = false;
                            _semaphore.Release();
                            NLogHelper.LogDebug($"任务{task.TaskId}完成，任务状态{status}，任务进度{progress} clean end");
                        }
                        else
                        {
                            NLogHelper.LogDebug($"任务{task.TaskId}进行中，任务状态{status}，任务进度{progress}");
                            UpdateTaskStatusProgressToUI(task, status, progress, reason);
                        }
                    });
                    // 成功启动执行器后不释放信号量，由回调处理
                }
                else
                {
                    throw new InvalidOperationException($"No executor found for task type {task.TaskType}");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("任务 " + task.TaskId + " 执行失败-捕获异常", ex);
                UpdateTaskStatusProgressToUI(task, CustomTaskStatus.Failed, 0);
                PublishMessage("TaskCenterTipMessage", false);
                task.IsExecuting = false;
                _semaphore.Release();
            }
        }

        /// <summary>
        /// 检查批量发布排期的最终结果并打点
        /// </summary>
        private void CheckBatchPublishScheduleResult(string batchId, string taskName)
        {
            var trackingKey = batchId + "_" + taskName;
            
            // 检查是否已经打过批量打点
            if (_batchPublishScheduleTracked.ContainsKey(trackingKey))
                return;
            
            // The check above skips the lock in the common already-tracked case; this second check
            // inside the lock stops two finishing tasks from both reporting the same batch.
            lock (lockObj)
            {
                // 再次检查，防止并发问题
                if (_batchPublishScheduleTracked.ContainsKey(trackingKey))
                    return;
                
                // 获取该批次的所有任务
                var batchTasks = _allTasks
                    .Where(t => t.TaskType == TaskType.PublishSchedule && 
                                t.BatchId == batchId && 
                                t.TaskName == taskName)
                    .ToList();
                
                if (batchTasks.Count == 0)
                    return;

                var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.P);
                string failureReason = "";
                
                // 如果只有一个任务，打单个打点
                if (batchTasks.Count == 1)
                {
                    // The single-task path returns without recording the key, so it does not mark
                    // the batch as tracked.
                    var singleTask = batchTasks.First();
                    if (singleTask.TaskStatus == CustomTaskStatus.Completed || 
                        singleTask.TaskStatus == CustomTaskStatus.Failed)
                    {
                        var isSuccess = singleTask.TaskStatus == CustomTaskStatus.Completed;
                        if (!isSuccess)
                            failureReason = singleTask.TaskFailedReason ?? "";

                        // 发布排期（单设备）- 使用新的埋点系统
                        TrackingPointManager.Instance.TryTrackSuperProgram(
                            SuperProgramOperationType.SuperProgram_PublishSched,
                            () => TrackingPointBuilder.BuildPublishScheduleProperties(
                                terminalType, 
                                singleTask.DeviceSn, 
                                taskName, 
                                isSuccess, 
                                failureReason));
                        
                        NLogHelper.LogDebug($"单个发布排期埋点，batchId={batchId}, taskName={taskName}, finalResult={isSuccess}");
                    }
                    return;
                }
                
                // 检查是否所有任务都已完成（成功或失败）
                bool allTasksCompleted = batchTasks.All(t => 
                    t.TaskStatus == CustomTaskStatus.Completed || 
                    t.TaskStatus == CustomTaskStatus.Failed);
                
                if (!allTasksCompleted)
                    return;
                
                // 计算最终结果：所有任务都成功才算成功（TestProject: 只要有一个失败就是失败）
                bool allSuccess = batchTasks.All(t => t.TaskStatus == CustomTaskStatus.Completed);
                bool hasFailed = batchTasks.Any(t => t.TaskStatus == CustomTaskStatus.Failed);
                var finalResult = allSuccess && !hasFailed;
                
                // 收集所有设备SN列表
                var deviceSnList = batchTasks.Select(t => t.DeviceSn).Where(sn => !string.IsNullOrEmpty(sn)).Distinct().ToList();
                var deviceSnListString = string.Join(",", deviceSnList);
                
                // 收集失败原因（如果有失败的任务）
                if (hasFailed)
                {
                    var failedReasons = batchTasks
                        .Where(t => t.TaskStatus == CustomTaskStatus.Failed && !string.IsNullOrEmpty(t.TaskFailedReason))
                        .Select(t => t.TaskFailedReason)
                        .Distinct()
                        .ToList();
                    // Identical reasons are merged and empty ones skipped, so failureReason stays
                    // empty when failed tasks give no reason.
                    failureReason = string.Join("; ", failedReasons);
                }
                
                // 发布排期（批量）- 使用新的埋点系统
                TrackingPointManager.Instance.TryTrackSuperProgram(
                    SuperProgramOperationType.SuperProgram_BatchPublishSched,
                    () => TrackingPointBuilder.BuildBatchPublishScheduleProperties(
                        terminalType, 
                        deviceSnListString, 
                        taskName, 
                        finalResult, 
                        failureReason));
                
                // Recorded only after tracking, so a batch that is not yet complete is checked
                // again on the next terminal callback.
                _batchPublishScheduleTracked.TryAdd(trackingKey, true);
                NLogHelper.LogDebug($"批量发布排期结果判断完成，batchId={batchId}, taskName={taskName}, finalResult={finalResult}, taskCount={batchTasks.Count}");
            }
        }

        /// <summary>
        /// Posts through the message center at DataBind priority; virtual so subclasses can
        /// redirect notifications.
        /// </summary>
        protected virtual void PublishMessage(string argsKey, object isSuccess)
        {
            MessageCenter.Instance.Publish(this, new MessageEventArgs(argsKey, isSuccess), DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Ends the consumer loop by completing the queue; a later AddTask throws because the
        /// collection no longer accepts items.
        /// </summary>
        public void Shutdown()
        {
            _taskQueue.CompleteAdding();
            _taskQueue.Dispose();
        }

        /// <summary>
        /// Always returns true, even when the database insert fails; dbPersisted is only logged.
        /// The task is queued before the UI add, so ProcessTasks may start it before it appears in
        /// _allTasks.
        /// </summary>
        public bool AddTask(CustomTask task)
        {
            task.UpdateStatusProgress(CustomTaskStatus.Pending, 0);
            TaskMetadata taskMetadata = new TaskMetadata(task);

            // Queueing and marking as pending happen under one lock so RemoveTask sees a
            // consistent pair.
            lock (lockObj)
            {
                _taskQueue.Add(taskMetadata);
                _pendingUiAdds.Add(taskMetadata);
            }

            bool dbPersisted = _taskCenterDB.AddTask(task);
            // Waits for the UI thread so the task is visible, unless removed meanwhile, by the
            // time AddTask returns.
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                lock (lockObj)
                {
                    if (!_pendingUiAdds.Remove(taskMetadata))
                        return;
                    _allTasks.Add(taskMetadata);
                }
            }, waitToComplete: true, DispatcherPriority.Normal);
            if (task.TaskType == TaskType.Download)
            {
                NLogHelper.LogInfo($"[LogDownloadTrace] AddTask taskId={task.TaskId} deviceSn={task.DeviceSn} taskName={task.TaskName} dbPersisted={dbPersisted} memoryCount={_allTasks.Count}");
            }
            NLogHelper.LogDebug("任务 " + task.TaskId + " 已经添加到队列");
            return true;
        }

        /// <summary>
        /// Removes the task from the database and the visible list under the lock; the task object
        /// itself is left as it is.
        /// </summary>
        public bool RemoveTask(TaskMetadata task)
        {
            lock (lockObj)
            {
                _pendingUiAdds.Remove(task);
                _taskCenterDB.DeleteTask(task);
                _allTasks.Remove(task);
                return true;
            }
        }

        /// <summary>
        /// Tasks left unfinished by a previous run are marked Failed in the database first, and the
        /// tip is set to unread-failed if any were changed. Download tasks are then excluded from
        /// the reloaded list. Reloaded tasks are only shown, never queued again.
        /// </summary>
        protected virtual void LoadTasksFromDatabase()
        {
            lock (lockObj)
            {
                _allTasks.Clear();
                bool hasNonCompletedNeedUpdate = false;
                if (!_taskCenterDB.UpdateNonCompletedTasksToFailed(ref hasNonCompletedNeedUpdate))
                {
                    NLogHelper.LogError("UpdateNonCompletedTasksToFailed Failed");
                }
                if (hasNonCompletedNeedUpdate)
                {
                    SaveTaskCenterTipConfig(TaskCenterTipType.UnRead_Failed);
                }

                List<TaskMetadata>? taskMetas = _taskCenterDB.QueryTaskMetas(r => r.TaskType != TaskType.Download);
                if (taskMetas != null)
                {
                    foreach (var taskMeta in taskMetas)
                    {
                        _allTasks.Add(taskMeta);
                    }
                }
            }
        }

        /// <summary>
        /// An executing task only has its token cancelled, and its final status comes through the
        /// executor callback. A task still waiting is marked Failed at once with a localized cancel
        /// reason, which makes ProcessTasks skip it.
        /// </summary>
        public virtual void CancelTask(TaskMetadata task)
        {
            lock (lockObj)
            {
                var cancelRequestedBefore = task.Cts != null && task.Cts.IsCancellationRequested;
                NLogHelper.LogInfo($"[PublishCancelTrace] CancelTask enter, taskId={task.TaskId} name={task.TaskName} type={task.TaskType} " +
                    $"status={task.TaskStatus} progress={task.Progress} isExecuting={task.IsExecuting} " +
                    $"cancelRequestedBefore={cancelRequestedBefore} batchId={task.BatchId}");
                if (task.IsExecuting)
                {
                    task.CtsCancel();
                    var cancelRequestedAfter = task.Cts != null && task.Cts.IsCancellationRequested;
                    NLogHelper.LogInfo($"[PublishCancelTrace] CancelTask executing path: CtsCancel only, no immediate UI Failed, " +
                        $"taskId={task.TaskId} statusAfter={task.TaskStatus} cancelRequestedAfter={cancelRequestedAfter}");
                }
                else
                {
                    var reason = ResourceDictionaryManager.GetResource("TaskCenter_Failed_PublishCancel");
                    UpdateTaskStatusProgressToUI(task, CustomTaskStatus.Failed, task.Progress, reason);
                    NLogHelper.LogInfo($"[PublishCancelTrace] CancelTask pending path: immediate UI Failed, " +
                        $"taskId={task.TaskId} statusAfter={task.TaskStatus} reason={reason}");
                }
            }
        }

        /// <summary>
        /// Cancels and discards the old token, reloads the stored task by id and stamps it with the
        /// current time. It is then removed and added again as a fresh Pending task, whose new time
        /// makes its batch the most recent one for group progress. If the stored record is missing,
        /// the task is left unchanged.
        /// </summary>
        public void RetryTask(TaskMetadata task)
        {
            lock (lockObj)
            {
                task.CtsCancel();
                task.CtsDispose();

                var taskEntity = _taskCenterDB.QueryTaskByGuid(task.TaskId);
                if (taskEntity == null)
                {
                    NLogHelper.LogError("任务 " + task.TaskId + " 详细信息查询失败");
                    return;
                }

                taskEntity.TaskTime = DateTime.Now;
                // lockObj is a monitor lock and can be re-entered, so RemoveTask and AddTask can
                // take it again while RetryTask holds it.
                RemoveTask(task);
                MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterRetryMessage", true));
                AddTask(taskEntity);
                NLogHelper.LogDebug("任务 " + taskEntity.TaskId + " 已经添加到队列");
            }
        }

        /// <summary>
        /// Stores the tip type by its enum name under ConfigKey_TaskCenterTip.
        /// </summary>
        protected virtual void SaveTaskCenterTipConfig(TaskCenterTipType tipType)
        {
            SharePreference.GetInstance("EvtavoSharePreference.json").SetValue(ConfigKey_TaskCenterTip, tipType.ToString());
        }

        /// <summary>
        /// Returns the live collection, not a copy; the lock covers only the return, and the
        /// collection keeps changing on the UI thread.
        /// </summary>
        public virtual ObservableCollection<TaskMetadata> GetAllTasks()
        {
            lock (lockObj)
            {
                return _allTasks;
            }
        }

        /// <summary>
        /// Applies the change on the UI thread and waits for it, then recomputes the task's group
        /// progress there, and only afterwards persists the task under the lock.
        /// </summary>
        public void UpdateTaskStatusProgressToUI(TaskMetadata task, CustomTaskStatus taskStatus, int progress, string failedReason = "")
        {
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                task.UpdateStatusProgress(taskStatus, progress, failedReason);
                PublishMessage("TaskCenter_TaskStatusChanged", task);
                CalculateAndPublishTaskGroupProgress(task.TaskName);
            }, waitToComplete: true, DispatcherPriority.Normal);

            lock (lockObj)
            {
                _taskCenterDB.ModifyTask(task);
            }
        }

        /// <summary>
        /// Averages progress over the most recent batch of tasks with this name, counting Completed
        /// tasks as 100. For example, Completed, 50% and Failed at 20% give (100+50+20)/3 = 56
        /// after truncation, with CompletedCount 2.
        /// </summary>
        private void CalculateAndPublishTaskGroupProgress(string? taskName)
        {
            if (string.IsNullOrEmpty(taskName))
                return;

            List<TaskMetadata> allTasks;
            lock (lockObj)
            {
                allTasks = _allTasks.Where(t => t.TaskName == taskName).ToList();
            }

            if (allTasks.Count == 0)
                return;

            var recentTasks = GetRecentBatchTasks(allTasks);
            if (recentTasks.Count == 0)
                return;

            int totalProgress = (int)recentTasks.Average(t => t.TaskStatus == CustomTaskStatus.Completed ? 100 : t.Progress);
            int completedCount = recentTasks.Count(t => t.TaskStatus == CustomTaskStatus.Failed || t.TaskStatus == CustomTaskStatus.Completed);

            // At 100% every task in the batch is counted as done.
            if (totalProgress >= 100)
            {
                completedCount = recentTasks.Count;
            }

            // The first call for a name sees -1, so it always publishes; after that a
            // whole-percent value equal to the last one is skipped.
            int lastProgress = _taskGroupLastProgress.GetOrAdd(taskName, -1);
            if (Math.Abs(totalProgress - lastProgress) < 1)
            {
                return;
            }

            _taskGroupLastProgress.AddOrUpdate(taskName, totalProgress, (key, oldValue) => totalProgress);

            var progressInfo = new TaskGroupProgressInfo
            {
                TaskName = taskName,
                TotalProgress = totalProgress,
                TaskCount = recentTasks.Count,
                CompletedCount = completedCount
            };

            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                // Posted without waiting, because this method already runs inside a dispatcher
                // callback from UpdateTaskStatusProgressToUI.
                PublishMessage("TaskCenter_TaskGroupProgressChanged", progressInfo);
            }, waitToComplete: false, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Tasks without a BatchId fall into one shared group. The returned group is the one whose
        /// newest TaskTime is latest, so retrying or adding a task moves progress reporting to its
        /// batch.
        /// </summary>
        private List<TaskMetadata> GetRecentBatchTasks(List<TaskMetadata> allTasks)
        {
            if (allTasks.Count == 0)
                return new List<TaskMetadata>();

            // 根据 BatchId 字段分组，不再依赖时间判断
            var batches = allTasks
                .GroupBy(t => string.IsNullOrEmpty(t.BatchId) ? string.Empty : t.BatchId)
                .ToList();

            if (batches.Count == 0)
                return new List<TaskMetadata>();

            // 找到最新的批次（按 TaskTime 最大值）
            var recentBatch = batches
                .Select(g => new { Key = g.Key, Tasks = g.ToList(), MaxTaskTime = g.Max(t => t.TaskTime) })
                .OrderByDescending(b => b.MaxTaskTime)
                .First();

            return recentBatch.Tasks;
        }

        /// <summary>
        /// Changes the status and persists it without UI dispatch or notifications, for callers
        /// holding a CustomTask rather than its TaskMetadata.
        /// </summary>
        public void UpdateTaskStatusProgress(CustomTask task, CustomTaskStatus taskStatus, int progress, string failedReason = "")
        {
            task.UpdateStatusProgress(taskStatus, progress, failedReason);
            lock (lockObj)
            {
                _taskCenterDB.ModifyTask(task);
            }
        }


    }

    public class TaskStatusChangedEventArgs : EventArgs
    {
        public string TaskName { get; }
        public CustomTaskStatus NewStatus { get; }

        public TaskStatusChangedEventArgs(string taskName, CustomTaskStatus newStatus)
        {
            TaskName = taskName;
            NewStatus = newStatus;
        }
    }


    /// <summary>
    /// Payload of the group progress message; TotalProgress is the truncated 0-100 average and
    /// CompletedCount counts finished tasks in the batch.
    /// </summary>
    public class TaskGroupProgressInfo
    {
        public string TaskName { get; set; } = string.Empty;
        public int TotalProgress { get; set; }
        public int TaskCount { get; set; }
        public int CompletedCount { get; set; }
    }


    /// <summary>
    /// Copies the same fields between the stored entity and the task model, casting status between
    /// int and enum; a null input yields an empty default object instead of null.
    /// </summary>
    public class ConvertTaskModel
    {
        public static CustomTask ToTaskModel(TaskCenterEntity model)
        {
            if (model == null)
                return new CustomTask();

            return new CustomTask
            {
                TaskId = model.Uuid,
                TaskType = model.TaskType,
                TaskContent = model.TaskContent,
                DeviceSn = model.DeviceSn,
                DeviceName = model.DeviceName,
                TaskName = model.TaskName,
                TaskTime = model.TaskTime,
                TaskStatus = (CustomTaskStatus)model.TaskStatus,
                TaskFailedReason = model.TaskFailedReason,
                Progress = model.TaskProgress,
                BatchId = model.BatchId
            };
        }

        public static TaskCenterEntity ToTaskEntity(CustomTask model)
        {
            if (model == null)
                return new TaskCenterEntity();

            return new TaskCenterEntity
            {
                Uuid = model.TaskId,
                TaskType = model.TaskType,
                TaskContent = model.TaskContent,
                DeviceSn = model.DeviceSn,
                DeviceName = model.DeviceName,
                TaskName = model.TaskName,
                TaskTime = model.TaskTime,
                TaskStatus = (int)model.TaskStatus,
                TaskFailedReason = model.TaskFailedReason,
                TaskProgress = model.Progress,
                BatchId = model.BatchId
            };
        }
    }

}
