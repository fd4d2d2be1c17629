namespace Brireria.Bll.Model.Upgrade
{
    /// <summary>
    /// 升级状态的
    /// NotStart 未开始
    /// Waiting 等待升级中
    /// DownLoading 服务器正在下载文件
    /// DownLoadFailed 服务器下载文件失败
    /// DeviceDownloading 设备正在下载文件
    /// DeviceDownloadFailed 设备下载文件失败
    /// Transferring 正在传输文件
    /// TransferFailed 文件传输失败 
    /// Upgrading 正在升级
    /// OtaUpgrading OTA升级中
    /// SendUpgradeCommandFailed 发送升级命令失败
    /// SendOtaUpgradeCommandFailed 发送OTA升级命令失败 
    /// GetOTAUpgradeStateFailed 获取OTA升级中状态失败
    /// Restarting 设备重启中
    /// UpgradeFailed 升级失败
    /// UpgradeSuccessed 升级成功
    /// </summary>
    public enum UpgradeState
    {
        /// <summary>
        /// NotStart is 0 and therefore the default value.
        /// </summary>
        NotStart,
        Waiting,
        DownLoading,
        DownLoadFailed,
        DeviceDownloading,
        DeviceDownloadFailed,
        Transferring,
        TransferFailed,
        Upgrading,
        OtaUpgrading,
        SendUpgradeCommandFailed,
        SendOtaUpgradeCommandFailed, 
        GetOTAUpgradeStateFailed,
        Restarting,
        UpgradeFailed,
        UpgradeSuccessed,
        /// <summary>
        /// UnknownFailed is 16, and the three states after it take 17 to 19, so inserting a state
        /// above them changes their numbers.
        /// </summary>
        UnknownFailed,
 
        ///<summary>开始升级</summary>
        Started,
        ///<summary>传输完成</summary>
        TransferCompleted,
        /// <summary>
        /// 升级出错
        /// </summary>
        FailUpgrading,

        // 以下是同一状态在升级页面中的别称
        NotStarted = NotStart,
        /// <summary>在线升级列表中可升级、尚未升级的设备：可确认升级</summary>
        UpgradableNotQualified = NotStart,
        /// <summary>设备升级后重新启动而未升级成功（其他失败同样归为此状态）：可再次确认升级</summary>
        AfterTheDeviceStart = UpgradeFailed,
        Success = UpgradeSuccessed,
        UpgradeSuccess = UpgradeSuccessed,
        /// <summary>终端升级包安装成功</summary>
        TerminalUpgradePackageInstallSuccess = UpgradeSuccessed,
    }
}
