/*
 * Records terminal-control operations from the monitor and control pages. Operation-type calls
 * funnel into TrackOperationResult, which picks the terminal type from the device type and
 * forwards the event to TerminalControlTrackingHelper. Brightness, volume, colour temperature and
 * log export only write a debug log line. TrackDeviceAction and TrackDeviceEntryClick always
 * report the Control page. An entry click is recorded as a success with an empty value and reason.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;

namespace Brireria.UI.MonitorControl.Helper
{
    /// <summary>
    /// 监控/控制页面的终端控制埋点
    /// </summary>
    public static class MonitorControlTrackingUtil
    {
        /// <summary>
        /// 设备操作结果（控制页）
        /// </summary>
        public static void TrackDeviceAction(TerminalControlOperationType operationType, DeviceModel device, bool success, string value = "", string reason = "")
        {
            TrackOperationResult(operationType, ControlPageName.Control, device, success, value, reason);
        }

        /// <summary>
        /// 点击进入某项设置
        /// </summary>
        public static void TrackDeviceEntryClick(TerminalControlOperationType operationType, DeviceModel device)
        {
            TrackOperationResult(operationType, ControlPageName.Control, device, true, string.Empty, string.Empty);
        }

        /// <summary>
        /// 屏幕状态设置结果，值为下发的状态（OPEN/CLOSE）
        /// </summary>
        public static void TrackScreenStatus(ControlPageName pageName, DeviceModel device, ScreenStatusData data, bool success, string reason = "")
        {
            // A null data object is reported with an empty value instead of throwing.
            TrackOperationResult(TerminalControlOperationType.ScreenState, pageName, device, success, data?.Status ?? string.Empty, reason);
        }

        /// <summary>
        /// 亮度、音量、色温与设备日志导出在 TerminalControlOperationType 中没有对应的操作类型，只记日志
        /// </summary>
        public static void TrackBrightness(ControlPageName pageName, DeviceModel device, int value, bool success, string reason = "")
        {
            // device may be null here, in which case the line prints an empty serial number.
            NLogHelper.LogDebug($"[Tracking] brightness page={pageName} sn={device?.Sn} value={value} success={success} reason={reason}");
        }

        public static void TrackVolume(ControlPageName pageName, DeviceModel device, double value, bool success, string reason = "")
        {
            NLogHelper.LogDebug($"[Tracking] volume page={pageName} sn={device?.Sn} value={value} success={success} reason={reason}");
        }

        public static void TrackColorTemperature(ControlPageName pageName, DeviceModel device, int value, bool success, string reason = "")
        {
            NLogHelper.LogDebug($"[Tracking] colorTemperature page={pageName} sn={device?.Sn} value={value} success={success} reason={reason}");
        }

        /// <param name="tabIndex">0 告警记录，1 操作日志</param>
        public static void TrackExportDeviceLogResult(int tabIndex, DeviceModel device, bool success, string fileName = "", string errorMessage = "")
        {
            NLogHelper.LogDebug($"[Tracking] exportDeviceLog tab={tabIndex} sn={device?.Sn} success={success} file={fileName} error={errorMessage}");
        }

        /// <summary>
        /// 没有设备或 SN 时不上报；Cabot 记为 Capsule，其余记为 DecodeBox
        /// </summary>
        public static void TrackOperationResult(TerminalControlOperationType operationType, ControlPageName pageName, DeviceModel device, bool success, string value, string reason)
        {
            // A whitespace-only serial number counts as missing, so nothing is reported for it.
            if (device == null || string.IsNullOrWhiteSpace(device.Sn))
            {
                return;
            }

            // Every device type other than Cabot, including unrecognised ones, is reported as
            // DecodeBox.
            string terminalType = device.DeviceType == DeviceType.Cabot
                ? OperationTypeConverter.ToTerminalTypeString(TerminalType.Capsule)
                : OperationTypeConverter.ToTerminalTypeString(TerminalType.DecodeBox);
            // A null value or reason becomes an empty string, and the model id is passed as a
            // string.
            TerminalControlTrackingHelper.Track(operationType, pageName, terminalType, device.Sn, success, value ?? string.Empty, reason ?? string.Empty, device.ModelId.ToString());
        }
    }
}
