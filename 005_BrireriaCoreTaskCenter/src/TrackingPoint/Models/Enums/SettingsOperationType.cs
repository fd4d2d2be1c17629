/*
 * Settings operations tracked through SettingsTrackingHelper. Its Track and TrackResult methods
 * hand the member to TryTrackSettings together with a value property and, for TrackResult, a
 * success flag. Two members have Chinese names and are used as written.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：设置操作
    /// </summary>
    public enum SettingsOperationType
    {
        About,
        ViewAboutSoftware,
        ViewUserManual,
        CheckForUpdates,
        PerformFirmwareUpdate,
        SwitchLanguage,
        SwitchAppearance,
        SwitchWorkMode,
        SwitchAdvancedUser,
        DeviceUpgrade,
        DeviceDowngrade,
        LogUpload,
        LogDownload,
        ClearLog,
        DebugLog,
        启动日志,
        更改日志设置,
        SetSshAndMonitorWeb,
        DebugADBOn,
        DebugADBOff,
        Debug485On,
        Debug485Off,
        PlayerServiceOn,
        PlayerServiceOff,
        DownloadSoftware,
        StopSoftware,
        UninstallSoftware,
        AdvanceInstallAdvance,
        AdvanceRunAdvance
    }
}
