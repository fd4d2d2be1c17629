/*
 * Runs device program imports one at a time from a first-in-first-out waiting list, while a
 * separate registry keeps every known task for lookup by Id, including restored ones that never
 * run. AddTask queues a task and calls StartNext, which moves the head task into the running slot
 * under the shared lock and runs it on the thread pool. When the run finishes, the slot is cleared
 * and StartNext is called again, so the queue drains itself. RunTaskAsync wraps ImportAsync with
 * status updates, saving and cleanup. Cancellation flows through a per-run token source that
 * CancelTask triggers, and status changes are reported to handlers registered per task Id.
 */
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Protocol;
using Brireria.Core.Program;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.ProgramImport.Common;
using Brireria.Core.ProgramImport.Model;
using Brireria.Core.ProgramImport.TaskImpl;
using Config;

namespace Brireria.Core.ProgramImport
{
    /// <summary>
    /// 从设备导入节目的任务：排队逐个执行，可取消、可重新加入（重试）。
    /// 一个任务：向设备取节目（节目 JSON 在设备上的路径），下载节目 JSON，整理节目并列出要取的文件
    /// （缩略图、媒体），从设备上节目 JSON 所在目录逐个下载，登记媒体，最后把节目内容写入本地节目记录
    /// （Uuid 为任务 Id）。成功后发布 "PlayListRefresh"（Data 为节目 Uuid）。
    /// 任务状态变化时通知按任务 Id 注册的处理方法（在注册时的同步上下文上）。
    /// </summary>
    public class ProgramImportFromDeviceTaskManager
    {
        /// <summary>
        /// Gateway path used to request the program; the reply carries the program JSON's path on
        /// the device.
        /// </summary>
        private const string ProgramImportPath = "/terminal/core/v1/program/import";

        /// <summary>
        /// Guards the registry, the waiting list, the handler map and the running slot; handlers
        /// are never invoked while it is held.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Registry for FindTask, unique by TaskId; a task being listed here does not mean it will
        /// run.
        /// </summary>
        private readonly List<ProgramImportFromDeviceTask> _tasks = new List<ProgramImportFromDeviceTask>();
        private readonly List<ProgramImportFromDeviceTask> _waitingTasks = new List<ProgramImportFromDeviceTask>();
        /// <summary>
        /// Handlers keyed by task Id, each kept with the synchronization context that was current
        /// at registration, so notifications can be posted back to it.
        /// </summary>
        private readonly Dictionary<string, List<(EventHandler<ProgramImportFromDeviceTask> Handler, SynchronizationContext Context)>> _handlers =
            new Dictionary<string, List<(EventHandler<ProgramImportFromDeviceTask>, SynchronizationContext)>>();
        /// <summary>
        /// At most one task runs at a time; null lets StartNext start the next one.
        /// </summary>
        private ProgramImportFromDeviceTask _runningTask;
        private CancellationTokenSource _runningCts;

        protected ProgramImportFromDeviceTaskManager()
        {
        }

        public ProgramImportFromDeviceTask FindTask(string taskId)
        {
            lock (_lock)
            {
                return _tasks.FirstOrDefault(x => x.TaskId == taskId);
            }
        }

        /// <summary>
        /// 只登记任务（如启动时由节目记录恢复的任务），不执行；同一任务 Id 已登记时不再登记
        /// </summary>
        public void AddTaskRecord(ProgramImportFromDeviceTask task)
        {
            lock (_lock)
            {
                if (task != null && !_tasks.Any(x => x.TaskId == task.TaskId))
                {
                    _tasks.Add(task);
                }
            }
        }

        /// <summary>
        /// 登记任务并排队执行
        /// </summary>
        public void AddTask(ProgramImportFromDeviceTask task)
        {
            if (task == null)
            {
                return;
            }

            lock (_lock)
            {
                // The nested lock on the same object works because C# locks are re-entrant for the
                // owning thread.
                AddTaskRecord(task);
                // A task that is already running or waiting is not queued twice, so repeated
                // AddTask calls do not run it twice at once; once it has finished, it can be
                // queued again as a retry.
                if (task != _runningTask && !_waitingTasks.Contains(task))
                {
                    _waitingTasks.Add(task);
                }
            }
            // Called outside the lock; if a task is already running, StartNext returns and the
            // finishing run picks this task up.
            StartNext();
        }

        /// <summary>
        /// 不再登记该任务（等待中的同时出队）；按任务 Id 注册的处理方法保留
        /// </summary>
        public void RemoveTask(ProgramImportFromDeviceTask task)
        {
            lock (_lock)
            {
                // A running task is not stopped here.
                _tasks.Remove(task);
                _waitingTasks.Remove(task);
            }
        }

        /// <summary>
        /// 等待中的任务出队并置为取消；执行中的任务在当前步骤结束后停止并置为取消
        /// </summary>
        public void CancelTask(ProgramImportFromDeviceTask task)
        {
            bool wasWaiting;
            lock (_lock)
            {
                // For the running task, only the token is signalled; its status becomes canceled
                // later in RunTaskAsync, once the current step notices.
                if (task == _runningTask)
                {
                    _runningCts.Cancel();
                    return;
                }
                wasWaiting = _waitingTasks.Remove(task);
            }

            // A task that was neither waiting nor running is left untouched and raises no event.
            if (wasWaiting)
            {
                SetCanceled(task);
            }
        }

        public void AddTaskEventHandler(string taskId, EventHandler<ProgramImportFromDeviceTask> handler)
        {
            lock (_lock)
            {
                if (!_handlers.TryGetValue(taskId, out var handlers))
                {
                    handlers = new List<(EventHandler<ProgramImportFromDeviceTask>, SynchronizationContext)>();
                    _handlers[taskId] = handlers;
                }
                // SynchronizationContext.Current is null on thread-pool threads, in which case the
                // handler is later called directly on the worker thread.
                handlers.Add((handler, SynchronizationContext.Current));
            }
        }

        public void RemoveTaskEventHandler(string taskId, EventHandler<ProgramImportFromDeviceTask> handler)
        {
            lock (_lock)
            {
                if (taskId != null && _handlers.TryGetValue(taskId, out var handlers))
                {
                    // Matching uses delegate equality and removes every registration of that
                    // handler for this Id; the emptied list stays in the map.
                    handlers.RemoveAll(x => x.Handler == handler);
                }
            }
        }

        private void StartNext()
        {
            ProgramImportFromDeviceTask task;
            CancellationTokenSource cts;
            lock (_lock)
            {
                // Checking and claiming the running slot in one locked block keeps two callers
                // from starting two tasks at once.
                if (_runningTask != null || _waitingTasks.Count == 0)
                {
                    return;
                }
                task = _waitingTasks[0];
                _waitingTasks.RemoveAt(0);
                cts = new CancellationTokenSource();
                _runningTask = task;
                _runningCts = cts;
            }

            Task.Run(async () =>
            {
                try
                {
                    await RunTaskAsync(task, cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    // This runs even when RunTaskAsync throws, so the slot is released and the
                    // next queued task starts.
                    lock (_lock)
                    {
                        _runningTask = null;
                        _runningCts = null;
                    }
                    // The source is disposed only after _runningCts is cleared under the lock, so
                    // CancelTask can no longer reach it.
                    cts.Dispose();
                    StartNext();
                }
            });
        }

        private async Task RunTaskAsync(ProgramImportFromDeviceTask task, CancellationToken cancellationToken)
        {
            NLogHelper.LogInfo(LogModuleType.ImportExport, $"从设备导入节目开始 sn={task.DeviceSn} programId={task.ProgramId} taskId={task.TaskId}");
            task.Progress = 0;
            task.Status = ProgramImportFromDeviceTaskStatus.Importing;
            RaiseTaskChanged(task);

            // Per-task scratch folder, deleted in the finally block whatever the outcome.
            var tempFolder = Path.Combine(CommonFolderHelper.TempFolder, "DeviceImport", task.TaskId);
            ProgramImportFromDeviceFailCode failCode;
            try
            {
                failCode = await ImportAsync(task, tempFolder, cancellationToken).ConfigureAwait(false);
                // 节目记录写入成功状态后再保存，重启后不再当作未完成的导入
                if (failCode == ProgramImportFromDeviceFailCode.None && !cancellationToken.IsCancellationRequested)
                {
                    task.ProgramListData.ImportTaskStatus = (int)ProgramImportFromDeviceTaskStatus.ImportSuccess;
                    task.ProgramListData.ImportTaskFailCode = (int)ProgramImportFromDeviceFailCode.None;
                    // A failed save turns an otherwise finished import into OtherFail.
                    if (!PlayListManager.Instance.ModifyPlayList(task.ProgramListData))
                    {
                        failCode = ProgramImportFromDeviceFailCode.OtherFail;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends as OtherFail here, including one raised by cancellation; the
                // cancellation check below then takes precedence.
                NLogHelper.LogError(LogModuleType.ImportExport, $"从设备导入节目异常 taskId={task.TaskId}", e);
                failCode = ProgramImportFromDeviceFailCode.OtherFail;
            }
            finally
            {
                FileHelper.DeleteDirectory(tempFolder);
            }

            // 取消的任务不保存：取消后节目记录随即被删除
            if (cancellationToken.IsCancellationRequested)
            {
                SetCanceled(task);
                return;
            }

            NLogHelper.LogInfo(LogModuleType.ImportExport, $"从设备导入节目结束 taskId={task.TaskId} failCode={failCode}");
            task.FailCode = failCode;
            if (failCode == ProgramImportFromDeviceFailCode.None)
            {
                task.Progress = 100;
                task.Status = ProgramImportFromDeviceTaskStatus.ImportSuccess;
                RaiseTaskChanged(task);
                MessageCenter.Instance.Publish(this, new MessageEventArgs("PlayListRefresh", task.TaskId, true));
                return;
            }

            task.Status = ProgramImportFromDeviceTaskStatus.ImportFailed;
            // On failure, the task's record is saved as it stands before listeners are told.
            PlayListManager.Instance.ModifyPlayList(task.ProgramListData);
            RaiseTaskChanged(task);
        }

        /// <summary>
        /// 下载并整理节目，成功时把内容写入任务的节目记录（尚未保存）。进度：节目 JSON 10，文件下载到 90，媒体登记到 100。
        /// </summary>
        private async Task<ProgramImportFromDeviceFailCode> ImportAsync(ProgramImportFromDeviceTask task, string tempFolder, CancellationToken cancellationToken)
        {
            // An unknown serial number is reported as GetProgramFail, the same as a failed gateway
            // request.
            if (!DeviceManager.Instance.QueryDeviceModelsBySn(task.DeviceSn, out DeviceModel deviceModel))
            {
                NLogHelper.LogError(LogModuleType.ImportExport, $"从设备导入节目：设备不存在 sn={task.DeviceSn}");
                return ProgramImportFromDeviceFailCode.GetProgramFail;
            }

            var programResult = await GatewayProtocol.Instance.GetTask<GatewayFilePath>(deviceModel, ProgramImportPath,
                new Dictionary<string, string> { ["id"] = task.ProgramId }).ConfigureAwait(false);
            if (!programResult.IsSuccess)
            {
                NLogHelper.LogError(LogModuleType.ImportExport, $"从设备导入节目：获取节目失败 code={programResult.Code} message={programResult.Message}");
                return ProgramImportFromDeviceFailCode.GetProgramFail;
            }

            var remoteJsonPath = programResult.Data?.FilePath;
            // The local name is the file name of the device path, placed inside the temp folder. A
            // null path gives an empty name, and the download below then reports an empty remote
            // path, which becomes ProtocolError.
            var jsonPath = Path.Combine(tempFolder, Path.GetFileName(remoteJsonPath ?? ""));
            var jsonResult = await new DownloadFileTask(deviceModel, remoteJsonPath, jsonPath).RunAsync(cancellationToken).ConfigureAwait(false);
            if (jsonResult != DownloadFileResultEnum.Success)
            {
                return jsonResult == DownloadFileResultEnum.Fail_RemoteFilePathEmpty
                    ? ProgramImportFromDeviceFailCode.ProtocolError
                    : ProgramImportFromDeviceFailCode.DownloadJsonFail;
            }

            // An unreadable JSON file yields null and counts as ProtocolError.
            var playList = FileManager.ObjectFromFile<PlayListData>(jsonPath);
            if (playList == null)
            {
                return ProgramImportFromDeviceFailCode.ProtocolError;
            }
            task.Progress = 10;

            // 导入到任务的节目记录：缩略图等按记录的 Uuid 存放
            playList.Uuid = task.ProgramListData.Uuid;
            playList.Name = task.ProgramListData.Name;
            // A null media list is treated as a malformed program.
            var mediaList = ImportProgram.GetMediaFiles(playList);
            if (mediaList == null)
            {
                return ProgramImportFromDeviceFailCode.ProtocolError;
            }

            // 节目文件在设备上与节目 JSON 同一目录；原路径文件（DesType.FilePath）本地已有
            var remoteFolder = remoteJsonPath.Substring(0, remoteJsonPath.LastIndexOf('/') + 1);
            // Text units and entries without names have nothing to fetch.
            var files = mediaList.Where(x => x.Name != null && x.DesType != DesUnitType.Text && x.DesType != DesUnitType.FilePath).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                // Cancellation is checked between files; a download in progress receives the same
                // token.
                if (cancellationToken.IsCancellationRequested)
                {
                    return ProgramImportFromDeviceFailCode.TaskInterrupt;
                }

                var file = files[i];
                // The device path is the folder plus the entry's file name, and the file is saved
                // straight to the entry's Url.
                var result = await new DownloadFileTask(deviceModel, remoteFolder + Path.GetFileName(file.Name), file.Url).RunAsync(cancellationToken).ConfigureAwait(false);
                // 缩略图取不到时跳过，预览可重新生成
                if (result != DownloadFileResultEnum.Success && file.Type != "Thumbnail")
                {
                    NLogHelper.LogError(LogModuleType.ImportExport, $"从设备导入节目：下载 {file.Name} 失败 {result}");
                    // Local write failures map to SaveMediaFail; every other failure, from the
                    // network or the device, maps to DownloadMediaFail.
                    return result == DownloadFileResultEnum.Fail_WriteError
                        ? ProgramImportFromDeviceFailCode.SaveMediaFail
                        : ProgramImportFromDeviceFailCode.DownloadMediaFail;
                }
                // Integer arithmetic spreads 80 points over the files: with 4 files, progress
                // reads 30, 50, 70, then 90. With no files the loop never runs, so there is no
                // division by zero.
                task.Progress = 10 + 80 * (i + 1) / files.Count;
            }

            // Reached only after every required file has downloaded.
            ProgramMediaHelper.ImportMediumFileInfos(mediaList);
            ProgramMediaHelper.RestoreRotatedVideoThumbs(playList);

            // Only size, duration and scenes are copied into the record; saving happens in
            // RunTaskAsync.
            task.ProgramListData.Width = playList.Width;
            task.ProgramListData.Height = playList.Height;
            task.ProgramListData.Duration = playList.Duration;
            task.ProgramListData.SceneItems = playList.SceneItems;
            return ProgramImportFromDeviceFailCode.None;
        }

        private void SetCanceled(ProgramImportFromDeviceTask task)
        {
            // A cancellation is recorded as TaskInterrupt together with the ImportCancel status.
            task.FailCode = ProgramImportFromDeviceFailCode.TaskInterrupt;
            task.Status = ProgramImportFromDeviceTaskStatus.ImportCancel;
            RaiseTaskChanged(task);
        }

        private void RaiseTaskChanged(ProgramImportFromDeviceTask task)
        {
            List<(EventHandler<ProgramImportFromDeviceTask> Handler, SynchronizationContext Context)> handlers;
            lock (_lock)
            {
                if (!_handlers.TryGetValue(task.TaskId, out var registered))
                {
                    return;
                }
                // A copy is taken so that handlers run outside the lock and can add or remove
                // registrations without changing the list being walked.
                handlers = registered.ToList();
            }

            foreach (var (handler, context) in handlers)
            {
                // Without a captured context, the handler runs synchronously on the current
                // thread; otherwise it is posted and runs later on that context.
                if (context == null)
                {
                    handler(this, task);
                }
                else
                {
                    context.Post(_ => handler(this, task), null);
                }
            }
        }
    }
}
