/*
 * Writes tracking events as JSON lines to the tracking-point log. Each public method sets an event
 * name, takes its enum member's name as the operation type and passes a properties factory to
 * TryTrack. TryTrack builds the properties, fills a missing DistinctId from
 * CommonAppConfig.UserDistinctId, serializes the event and logs it. The async variants do the same
 * work on the thread pool.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using Config;
using Newtonsoft.Json;

namespace Brireria.Base.TrackingPoint
{
    /// <summary>
    /// 埋点管理：按事件与操作类型生成埋点，写入埋点日志（LogModuleType.GLogTrackingPoint）。
    /// The properties are built by the factory only when the event is tracked. A failing factory
    /// is logged and the call returns false; it never throws to the caller.
    /// </summary>
    public sealed class TrackingPointManager
    {
        /// <summary>
        /// Lazy with its default mode creates the single instance once, even when several threads
        /// read Instance at the same time.
        /// </summary>
        private static readonly Lazy<TrackingPointManager> _instance = new(() => new TrackingPointManager());

        public static TrackingPointManager Instance => _instance.Value;

        private TrackingPointManager()
        {
        }

        /// <summary>
        /// Start has no operation enum, so both the event name and the operation type are the
        /// literal Start.
        /// </summary>
        public bool TryTrackStart(Func<BaseTrackingProperties> propertiesFactory) => TryTrack("Start", "Start", propertiesFactory);

        public bool TryTrackConnectList(ConnectListOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("ConnectList", operationType.ToString(), propertiesFactory);

        public bool TryTrackSettings(SettingsOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("Settings", operationType.ToString(), propertiesFactory);

        public bool TryTrackScreenGroup(ScreenGroupOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("ScreenGroup", operationType.ToString(), propertiesFactory);

        public bool TryTrackDeviceTabClick(DeviceTabClickOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("DeviceTabClick", operationType.ToString(), propertiesFactory);

        public bool TryTrackTerminalControl(TerminalControlOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("TerminalControl", operationType.ToString(), propertiesFactory);

        public bool TryTrackSuperProgram(SuperProgramOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("SuperProgram", operationType.ToString(), propertiesFactory);

        public bool TryTrackProgramManagement(ProgramManagementOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("ProgramManagement", operationType.ToString(), propertiesFactory);

        public bool TryTrackPublish(PublishOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("Publish", operationType.ToString(), propertiesFactory);

        public bool TryTrackTaskCentre(TaskCentreOperationType operationType, Func<BaseTrackingProperties> propertiesFactory) => TryTrack("TaskCentre", operationType.ToString(), propertiesFactory);

        public Task<bool> TrackAiCreationAsync(CloudLoginServiceType serviceType, Func<BaseTrackingProperties> propertiesFactory) => TrackAiCreationAsync(serviceType.ToString(), propertiesFactory);

        /// <summary>
        /// Task.Run moves the work off the caller's thread; the task's result is TryTrack's true or
        /// false, so a throwing factory gives false instead of a faulted task.
        /// </summary>
        public Task<bool> TrackAiCreationAsync(string operationType, Func<BaseTrackingProperties> propertiesFactory) => Task.Run(() => TryTrack("AiCreation", operationType, propertiesFactory));

        /// <summary>
        /// The ready object is wrapped in a factory; a null properties argument makes TryTrack log
        /// a fresh BaseTrackingProperties.
        /// </summary>
        public Task<bool> TrackCloudLoginSuccessAsync(CloudLoginServiceType serviceType, BaseTrackingProperties properties) => Task.Run(() => TryTrack("CloudLogin", serviceType.ToString(), () => properties));

        /// <summary>
        /// 生成埋点事件并写入日志
        /// </summary>
        internal bool TryTrack(string eventName, string operationType, Func<BaseTrackingProperties> propertiesFactory)
        {
            try
            {
                // A null factory and a factory that returns null both fall back to an empty
                // BaseTrackingProperties, so the event is still logged.
                var properties = propertiesFactory?.Invoke() ?? new BaseTrackingProperties();
                // Only a null or empty DistinctId is replaced, and the configured id is written
                // into the object the factory returned.
                if (string.IsNullOrEmpty(properties.DistinctId))
                {
                    properties.DistinctId = CommonAppConfig.UserDistinctId;
                }

                // The anonymous object sets the JSON shape, e.g.
                // {"Event":"TerminalControl","OperationType":"PausePlay","Properties":{...}}.
                var trackEvent = new { Event = eventName, OperationType = operationType, Properties = properties };
                NLogHelper.LogInfo(LogModuleType.GLogTrackingPoint, JsonConvert.SerializeObject(trackEvent));
                return true;
            }
            catch (Exception ex)
            {
                // Failures from the factory, the config read, serialization or logging end here
                // and are logged with the event and operation names.
                NLogHelper.LogError(LogModuleType.GLogTrackingPoint, $"埋点失败 event={eventName} operationType={operationType}", ex);
                return false;
            }
        }
    }
}
