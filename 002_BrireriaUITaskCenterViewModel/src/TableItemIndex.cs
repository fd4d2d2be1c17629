namespace Brireria.UI.TaskCenter.ViewModel
{
    /// <summary>
    /// 任务中心Tab索引（TaskCenterViewModel.CurrentTab 即此值）。
    /// The other names are the tabs that callers ask for by their own wording.
    /// </summary>
    public enum TableItemIndex
    {
        /// <summary>全部（新下载任务入队后同样打开此项，有进行中任务时转到进行中）</summary>
        All = 0,
        WaitingForYouToTakeAction = All,
        ItemLogSaveDlg = All,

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
        Exception = Failed
    }
}
