/*
 * Represents one task-center task with identity, type, content, device and timing fields. Status,
 * progress and failure reason are observable and raise change notifications through SetProperty.
 * The copy constructor clones all of these into a separate instance, and UpdateStatusProgress sets
 * the three observable values together.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 任务中心的任务，对应 taskcenter 表的一行。状态、进度与失败原因变化时发出通知。
    /// </summary>
    public class CustomTask : ViewModelBase
    {
        private CustomTaskStatus _taskStatus;
        private int _progress;
        private string _taskFailedReason;

        public CustomTask()
        {
        }

        /// <summary>
        /// 复制另一个任务的全部字段；source 为 null 时得到空任务。
        /// </summary>
        public CustomTask(CustomTask source)
        {
            if (source == null)
                return;

            TaskId = source.TaskId;
            TaskType = source.TaskType;
            TaskContent = source.TaskContent;
            DeviceSn = source.DeviceSn;
            DeviceName = source.DeviceName;
            TaskName = source.TaskName;
            TaskTime = source.TaskTime;
            // The copy sets backing fields directly, so it raises no change notifications.
            _taskStatus = source.TaskStatus;
            _progress = source.Progress;
            _taskFailedReason = source.TaskFailedReason;
            BatchId = source.BatchId;
        }

        /// <summary>任务ID（GUID 字符串）</summary>
        public string TaskId { get; set; }

        public TaskType TaskType { get; set; }

        /// <summary>任务内容（JSON，如节目、排期或下载参数）</summary>
        public string TaskContent { get; set; }

        public string DeviceSn { get; set; }

        public string DeviceName { get; set; }

        public string TaskName { get; set; }

        public DateTime TaskTime { get; set; }

        public CustomTaskStatus TaskStatus
        {
            get => _taskStatus;
            set => SetProperty(ref _taskStatus, value);
        }

        /// <summary>进度 0-100</summary>
        public int Progress
        {
            get => _progress;
            // No clamping is done; values outside 0 to 100 are stored as given.
            set => SetProperty(ref _progress, value);
        }

        public string TaskFailedReason
        {
            get => _taskFailedReason;
            set => SetProperty(ref _taskFailedReason, value);
        }

        /// <summary>批次ID，同一次批量发布的任务相同</summary>
        public string BatchId { get; set; }

        /// <summary>
        /// 更新状态、进度与失败原因
        /// </summary>
        public void UpdateStatusProgress(CustomTaskStatus taskStatus, int progress, string failedReason = "")
        {
            // Each setter notifies separately, in the order status, progress, reason. Omitting the
            // reason replaces any earlier one with the default.
            TaskStatus = taskStatus;
            Progress = progress;
            TaskFailedReason = failedReason;
        }
    }
}
