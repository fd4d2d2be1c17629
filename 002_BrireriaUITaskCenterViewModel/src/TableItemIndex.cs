namespace Brireria.UI.TaskCenter.ViewModel
{
    /// <summary>
    /// 任务中心Tab索引（TaskCenterViewModel.CurrentTab 即此值）。
    /// The other names are the tabs that callers ask for by their own wording.
    /// </summary>
    public enum TableItemIndex
    {
        /// <summary>全部</summary>
        All = 0,
        WaitingForYouToTakeAction = All,

        /// <summary>进行中</summary>
        Running = 1,
        PublishTask = Running,

        /// <summary>已完成</summary>
        Completed = 2,
        DeviceCompleted = Completed,

        /// <summary>失败</summary>
        Failed = 3,
        PublishRecord = Failed,
        DeviceFailed = Failed,
        Exception = Failed,

        /// <summary>日志下载保存（下载任务中心）</summary>
        ItemLogSaveDlg = 4
    }
}
