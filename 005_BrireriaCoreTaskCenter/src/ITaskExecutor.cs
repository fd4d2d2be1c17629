namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 某一任务类型的执行器，由 AbstractTaskManager.AddTaskExecutor 按类型注册。
    /// </summary>
    public interface ITaskExecutor
    {
        /// <summary>
        /// Starts the task and returns. Status, progress and failure reason go back through
        /// onUpdateStatusProgress; each run must end with exactly one Completed or Failed report.
        /// </summary>
        void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus Status, int Progress, string FailedMessage)> onUpdateStatusProgress);

        /// <summary>
        /// 把某状态下 0-100 的进度映射到该状态在总进度中的区间；不在表中的状态原样返回进度。
        /// </summary>
        static double CalculateOverallProgress(CustomTaskStatus status, double progress, Dictionary<CustomTaskStatus, (double start, double end)> progressRanges)
        {
            if (progressRanges != null && progressRanges.TryGetValue(status, out var range))
            {
                return range.start + progress / 100.0 * (range.end - range.start);
            }

            return progress;
        }
    }
}
