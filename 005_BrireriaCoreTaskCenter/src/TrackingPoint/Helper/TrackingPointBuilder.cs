/*
 * Builds property sets for tracking events, one method per event. All but one go through the
 * private Build helper, which puts each (key, value) pair into Values. Values is JSON extension
 * data, so each key becomes a top-level field beside DistinctId, and the key strings here are the
 * reported field names. Enum arguments are written by member name and success as a boolean. The
 * five methods that take no arguments return properties with no Values entries. Device tab clicks
 * are the one case that fills a typed properties class instead.
 */
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Base.TrackingPoint.Helper
{
    /// <summary>
    /// 由参数生成各埋点事件的属性，键为参数名
    /// </summary>
    public static class TrackingPointBuilder
    {
        /// <summary>
        /// Every argument is stored unchanged, null included, with keys in parameter order.
        /// </summary>
        public static BaseTrackingProperties BuildExpressStartProperties(string terminalType, string sn, string productName, string version, string value, string reason) =>
            Build(("terminalType", terminalType), ("sn", sn), ("productName", productName), ("version", version), ("value", value), ("reason", reason));

        /// <param name="onlineDeviceList">在线设备列表 JSON</param>
        /// <param name="offlineDeviceList">离线设备列表 JSON</param>
        public static BaseTrackingProperties BuildConnectListProperties(string onlineDeviceList, string offlineDeviceList) =>
            Build(("onlineDeviceList", onlineDeviceList), ("offlineDeviceList", offlineDeviceList));

        /// <summary>
        /// The about, manual, update, firmware and advanced login events add no Values entries of
        /// their own.
        /// </summary>
        public static BaseTrackingProperties BuildAboutUsProperties() => Build();

        public static BaseTrackingProperties BuildUserManualProperties() => Build();

        public static BaseTrackingProperties BuildCheckUpdateProperties() => Build();

        public static BaseTrackingProperties BuildFirmwareUpdateProperties() => Build();

        public static BaseTrackingProperties BuildAdvancedLoginProperties() => Build();

        public static BaseTrackingProperties BuildLanguageSwitchProperties(string language) => Build(("language", language));

        public static BaseTrackingProperties BuildAppearanceSwitchProperties(string appearance) => Build(("appearance", appearance));

        public static BaseTrackingProperties BuildWorkModeSwitchProperties(string workMode) => Build(("workMode", workMode));

        /// <summary>
        /// The defaults put name and value in as empty strings rather than leaving the keys out.
        /// </summary>
        public static BaseTrackingProperties BuildScreenGroupProperties(ScreenGroupOperationType operationType, string name = "", string value = "") =>
            Build(("operationType", operationType.ToString()), ("name", name), ("value", value));

        /// <summary>
        /// Sets typed properties instead of Values entries. Both enums are sent by member name.
        /// </summary>
        public static DeviceTabClickProperties BuildDeviceTabClickProperties(DeviceTabClickOperationType operationType, DevicePageName pageName, string sn) =>
            new DeviceTabClickProperties { OperationType = operationType.ToString(), PageName = pageName.ToString(), Sn = sn };

        /// <summary>
        /// Stores eight fields. success is kept as a bool, and reason is stored as given, without
        /// MapReasonToCause.
        /// </summary>
        public static BaseTrackingProperties BuildTerminalControlProperties(TerminalControlOperationType operationType, ControlPageName pageName, string terminalType,
            string sn, bool success, string value, string reason, string deviceId) =>
            Build(("operationType", operationType.ToString()), ("pageName", pageName.ToString()), ("terminalType", terminalType), ("sn", sn),
                ("success", success), ("value", value), ("reason", reason), ("deviceId", deviceId));

        /// <summary>
        /// Width and height are joined into a single resolution text: for example, 1920 and 1080
        /// give 1920*1080.
        /// </summary>
        public static BaseTrackingProperties BuildScreenResolutionProperties(ControlPageName pageName, string terminalType, string sn, int width, int height,
            bool success, string reason, string deviceId) =>
            Build(("pageName", pageName.ToString()), ("terminalType", terminalType), ("sn", sn), ("resolution", $"{width}*{height}"),
                ("success", success), ("reason", reason), ("deviceId", deviceId));

        /// <summary>
        /// operation is written under the key operationType, as in the other builders. value
        /// defaults to an empty string.
        /// </summary>
        public static BaseTrackingProperties BuildSuperProgramProperties(SuperProgramOperationType operation, string terminalType, string sn, string programName,
            bool success, string reason, string deviceId, string value = "") =>
            Build(("operationType", operation.ToString()), ("terminalType", terminalType), ("sn", sn), ("programName", programName),
                ("success", success), ("reason", reason), ("deviceId", deviceId), ("value", value));

        public static BaseTrackingProperties BuildImportSuperProgramProperties(string terminalType, string sn, string programName, bool success, string reason,
            string source, string deviceId) =>
            Build(("terminalType", terminalType), ("sn", sn), ("programName", programName), ("success", success), ("reason", reason),
                ("source", source), ("deviceId", deviceId));

        /// <summary>
        /// Unlike the generate and delete builders, this one and the publish schedule builder carry
        /// no deviceId.
        /// </summary>
        public static BaseTrackingProperties BuildNewScheduleProperties(string terminalType, string sn, string scheduleName, bool success, string reason) =>
            Build(("terminalType", terminalType), ("sn", sn), ("scheduleName", scheduleName), ("success", success), ("reason", reason));

        public static BaseTrackingProperties BuildGenerateScheduleProperties(string terminalType, string sn, string scheduleName, bool success, string reason,
            string deviceId) =>
            Build(("terminalType", terminalType), ("sn", sn), ("scheduleName", scheduleName), ("success", success), ("reason", reason), ("deviceId", deviceId));

        public static BaseTrackingProperties BuildDeleteScheduleProperties(string terminalType, string sn, string scheduleName, bool success, string reason,
            string deviceId) =>
            Build(("terminalType", terminalType), ("sn", sn), ("scheduleName", scheduleName), ("success", success), ("reason", reason), ("deviceId", deviceId));

        public static BaseTrackingProperties BuildPublishScheduleProperties(string terminalType, string sn, string scheduleName, bool success, string reason) =>
            Build(("terminalType", terminalType), ("sn", sn), ("scheduleName", scheduleName), ("success", success), ("reason", reason));

        /// <param name="snList">设备 SN，逗号分隔</param>
        public static BaseTrackingProperties BuildBatchPublishScheduleProperties(string terminalType, string snList, string scheduleName, bool success, string reason) =>
            Build(("terminalType", terminalType), ("snList", snList), ("scheduleName", scheduleName), ("success", success), ("reason", reason));

        /// <summary>
        /// Stores ten fields. The member name of operationType tells single publish apart from
        /// batch publish.
        /// </summary>
        public static BaseTrackingProperties BuildPublishProgramProperties(PublishOperationType operationType, string terminalType, string sn, string programName,
            string itemCode, string itemType, bool success, string reason, string filterGroupName, string deviceId) =>
            Build(("operationType", operationType.ToString()), ("terminalType", terminalType), ("sn", sn), ("programName", programName),
                ("itemCode", itemCode), ("itemType", itemType), ("success", success), ("reason", reason),
                ("filterGroupName", filterGroupName), ("deviceId", deviceId));

        /// <summary>
        /// A key passed twice keeps its last value, because the indexer overwrites it. A call with
        /// no pairs returns properties with no entries.
        /// </summary>
        private static BaseTrackingProperties Build(params (string Key, object Value)[] values)
        {
            var properties = new BaseTrackingProperties();
            foreach (var (key, value) in values)
            {
                properties.Values[key] = value;
            }

            return properties;
        }
    }
}
