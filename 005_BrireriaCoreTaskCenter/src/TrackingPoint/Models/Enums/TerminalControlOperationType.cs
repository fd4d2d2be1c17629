/*
 * Operation names for terminal-control tracking events.
 * TrackingPointManager.TryTrackTerminalControl logs a member through ToString, so the logged
 * operation type is the member name exactly as written, with underscores and non-ASCII characters
 * included.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：终端控制操作
    /// </summary>
    public enum TerminalControlOperationType
    {
        TerminalQuit,
        UserLogout,
        DeviceDelete,
        ControlRenameDevice,
        DeveloperDebugLoadClick,
        ScreenResolutionOperation,
        PlayProgram,
        PausePlay,
        ResumePlay,
        TerminalControlLoadSolutionList,
        TerminalControlLoadSolutionStart,
        TerminalControlClearSolutionList,
        TerminalControlProgramTabClick,
        TerminalControlPlayControlTabClick,
        ScreenState,
        SetScreenConfigInfo,
        SettingsDeviceAbout,
        SettingsDeviceReadbackControlScreen,
        BackupDeviceSettings,
        BackupDeviceCloudSettings,
        BackupDeviceSettingsDisplayFlow,
        WiredConfigurationUpdate,
        Upload_New_Profile,
        Peripheral_Setting_MFN,
        Peripheral_Setting_Adjustment_Sensor,
        Peripheral_Setting_Lora,
        ErrorInfo_DeviceMonitor,
        ErrorInfo_ProgramMonitor,
        PCControlRotation,
        StartNormalMode,
        OpenMultiScreenSplicePage,
        /// <summary>
        /// Renaming any member, these three included, changes the text written to the tracking log.
        /// </summary>
        廊桥开启,
        廊桥关闭,
        多屏拼接参数配置
    }
}
