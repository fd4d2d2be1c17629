namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 上传发布任务在任务中心表中的类型（即发布任务的 TaskType）
    /// </summary>
    public static class TaskCenterType
    {
        /// <summary>上传发布节目</summary>
        public const TaskType UploadPublishTask = TaskType.Program;

        /// <summary>上传发布排期（多个节目）</summary>
        public const TaskType UploadPublishMultipleTask = TaskType.Schedule;
    }
}
