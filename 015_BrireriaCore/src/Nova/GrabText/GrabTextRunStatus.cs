namespace Nova.GrabText
{
    /// <summary>
    /// grabtext 运行状态。
    /// </summary>
    public enum GrabTextRunStatus
    {
        /// <summary>收到 allFinished 且 failed=0。</summary>
        Completed,
        /// <summary>进程异常退出、协议级错误或有任务失败。</summary>
        Faulted,
        /// <summary>进程未能启动或未接收任务。</summary>
        StartupFailed,
        /// <summary>截取失败。</summary>
        Failed,
    }
}
