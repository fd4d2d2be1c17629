namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 任务状态。数据库按整数存储。
    /// Parts name the same states differently; those names are aliases of one value, so
    /// Completed and Failed stay the only terminal states the task manager knows. The states
    /// from Started on are named by views but set by no executor.
    /// </summary>
    public enum CustomTaskStatus
    {
        /// <summary>排队等待</summary>
        Pending = 0,
        Waiting = Pending,
        InitStatus = Pending,
        Ready = Pending,

        /// <summary>执行中</summary>
        Running = 1,

        /// <summary>成功</summary>
        Completed = 2,
        Complete = Completed,
        Success = Completed,
        Succeeded = Completed,

        /// <summary>失败（取消也以失败结束）</summary>
        Failed = 3,
        Error = Failed,
        Fail = Failed,
        RunError = Failed,
        Faulted = Failed,

        /// <summary>上传文件</summary>
        UploadFile = 4,

        /// <summary>等待确认</summary>
        WaitingConfirm = 5,

        /// <summary>节目文件预处理（转码/同步）</summary>
        TranscodingProgram = 6,

        /// <summary>文件传输</summary>
        TransferingFile = 7,
        Transfer = TransferingFile,

        /// <summary>下载中</summary>
        Downloading = 8,

        /// <summary>命令已下发</summary>
        CommandSent = 9,

        /// <summary>已开始</summary>
        Started = 10,

        /// <summary>已取消</summary>
        Canceled = 11,

        /// <summary>准备中</summary>
        Prepare = 12,

        /// <summary>已暂停</summary>
        Paused = 13,

        /// <summary>T 型号挂载中</summary>
        TModelMounting = 14
    }
}
