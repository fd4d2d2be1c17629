namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 任务类型，决定由哪个执行器执行。数据库按整数存储。
    /// The download kinds share the Download value: the publish task center leaves Download rows
    /// out when it loads, and the download center selects its tasks by Download.
    /// </summary>
    public enum TaskType
    {
        /// <summary>发布节目</summary>
        Program = 0,
        TaskProgram = Program,

        /// <summary>发布排期</summary>
        Schedule = 1,
        TaskPublish = Schedule,
        PublishSchedule = Schedule,

        /// <summary>下载（日志等）</summary>
        Download = 2,
        DownLoad = Download,
        SysLog = Download,
        Single = Download,
        DynamicTime = Download
    }
}
