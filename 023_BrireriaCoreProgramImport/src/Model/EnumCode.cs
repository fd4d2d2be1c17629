namespace Brireria.Core.ProgramImport.Model
{
    /// <summary>
    /// 从设备中导入节目的失败Code。
    /// </summary>
    public enum ProgramImportFromDeviceFailCode
    {
        /// <summary>
        /// 无错误码。
        /// </summary>
        None = 0,
        /// <summary>
        /// 获取节目失败。
        /// </summary>
        GetProgramFail = 1,
        /// <summary>
        /// 获取节目Json失败。
        /// </summary>
        DownloadJsonFail = 2,
        /// <summary>
        /// 获取媒体文件失败。
        /// </summary>
        DownloadMediaFail = 3,
        /// <summary>
        /// 保存媒体文件失败。
        /// </summary>
        SaveMediaFail = 4,
        /// <summary>
        /// 协议出错。
        /// </summary>
        ProtocolError = 5,
        /// <summary>
        /// 任务被中断。
        /// </summary>
        TaskInterrupt = 6,
        AppForceExit = TaskInterrupt,
        /// <summary>
        /// 其他失败。
        /// </summary>
        OtherFail = 7,
    }
    /// <summary>
    /// 节目导入任务工作状态。
    /// </summary>
    public enum ProgramImportFromDeviceTaskStatus
    {
        /// <summary>
        /// Import succeeded. As the value 0, this is also the enum's default, so a status never
        /// assigned reads as success; a task shows as waiting only once Wait is set explicitly.
        /// </summary>
        ImportSuccess = 0,
        Success = ImportSuccess,
        Completed = ImportSuccess,
        /// <summary>
        /// 等待导入。
        /// </summary>
        Wait = 1,
        /// <summary>
        /// 该任务正在导入。
        /// </summary>
        Importing = 2,
        /// <summary>
        /// 该任务导入时失败。
        /// </summary>
        ImportFailed = 3,
        Fail = ImportFailed,
        Failure = ImportFailed,
        /// <summary>
        /// 该任务被取消
        /// </summary>
        ImportCancel = 4,
    }

}
