namespace Brireria.Core.ProgramImport.TaskImpl
{
    /// <summary>
    /// Result of downloading one file from the device. Declared without a modifier, so internal;
    /// every value except Success is a failure.
    /// </summary>
    enum DownloadFileResultEnum
    {
        /// <summary>
        /// 下载文件成功。
        /// </summary>
        Success = 0,
        /// <summary>
        /// 下载文件失败；因为协议出错。
        /// </summary>
        Fail_ProtocolError = 1,
        /// <summary>
        /// 下载文件失败；因为写入错误。
        /// </summary>
        Fail_WriteError = 2,
        /// <summary>
        /// 下载文件失败；因为网络出错。
        /// </summary>
        Fail_Network = 3,
        /// <summary>
        /// 报文中的“文件名”字段是空的。
        /// </summary>
        Fail_RemoteFilePathEmpty = 4,
    }
}
