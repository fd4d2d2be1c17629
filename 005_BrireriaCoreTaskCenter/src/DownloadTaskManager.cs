using Brireria.Base.Log;

namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 下载中心（设备日志等下载任务），全局唯一。与发布任务中心共用 taskcenter 表，
    /// 消息键加 "DownLoad" 前缀，如 DownLoadTaskCenter_TaskStatusChanged。
    /// </summary>
    public class DownloadTaskManager : AbstractTaskManager
    {
        private static readonly Lazy<DownloadTaskManager> _instance = new(() => new DownloadTaskManager());

        private DownloadTaskManager()
        {
        }

        public static DownloadTaskManager GetInstance() => _instance.Value;

        /// <summary>
        /// Loads as the publish task center does (rows left unfinished by a previous run are
        /// marked failed first), then lists the download rows in place of the publish rows.
        /// </summary>
        protected override void LoadTasksFromDatabase()
        {
            base.LoadTasksFromDatabase();
            lock (lockObj)
            {
                _allTasks.Clear();
                _taskCenterDB.QueryTaskMetas(r => r.TaskType == TaskType.Download)?.ForEach(_allTasks.Add);
            }
        }

        protected override void PublishMessage(string argsKey, object isSuccess)
        {
            base.PublishMessage("DownLoad" + argsKey, isSuccess);
        }

        /// <summary>
        /// 结束 4G 日志记录：取消该任务的令牌，由其执行器结束记录
        /// </summary>
        public void RequestFourGLogStop(string taskId)
        {
            TaskMetadata task;
            lock (lockObj)
            {
                task = _allTasks.FirstOrDefault(t => t.TaskId == taskId);
            }

            if (task == null)
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload, $"RequestFourGLogStop task not found, taskId={taskId}");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.LogDownload, $"RequestFourGLogStop taskId={taskId} status={task.TaskStatus} isExecuting={task.IsExecuting}");
            task.CtsCancel();
        }
    }
}
