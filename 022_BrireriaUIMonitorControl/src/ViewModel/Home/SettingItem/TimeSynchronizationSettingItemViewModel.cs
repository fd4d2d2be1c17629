/*
 * Shows on a setting card how a device keeps its clock in sync (manual, NTP, LoRa or GPS), with
 * status text, an error flag and a corner icon. OnUpdateDeviceModel requests the correct-time
 * config through TimeManagerService. OnGetCorrectInfoSuccess maps that config to the card and then
 * registers a WebSocket TimeChanged handler once, which sends later pushed configs into the same
 * method. A MessageCenter quick-config-import message carrying the same SN starts a fresh read.
 * Resource keys are stored next to the texts so a language change can redraw them, and OnUnLoad
 * removes both subscriptions.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Brireria.UI.Common.Component;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.Control.TimeManager.Model;
using Brireria.Base.Log;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Bll.Device;
using brireria.Core.Device.Model.Device;
using Base.MessageCenter;
using Brireria.Base.Network.WebSocket;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{

    /// <summary>
    /// 时钟同步
    /// </summary>
    public class TimeSynchronizationSettingItemViewModel : AbsSettingItemViewModel
    {
        /// <summary>
        /// Passed on both register and unregister so that only this view model's TimeChanged
        /// handler for a device SN is removed.
        /// </summary>
        private const string WsHandlerTag = "TimeSynchronizationSettingItemViewModel";
        private const string TitleResourceName = "Control_TimeSynchronization";
        /// <summary>
        /// Device whose SN the WebSocket handler was registered under. Unregistering uses it rather
        /// than aok, which may already hold another device.
        /// </summary>
        private DeviceModel _currentDeviceModel;
        /// <summary>
        /// Makes RegisterSubscribes run once per OnUpdateDeviceModel, even though every pushed
        /// config also passes through OnGetCorrectInfoSuccess.
        /// </summary>
        private bool _isSubscribed;
        /// <summary>
        /// Keys are stored so LanguageChanged can look up the current texts again.
        /// </summary>
        private string _currentStatusDescKey = string.Empty;
        private string _currentTimeSynchronizationModeToolTipTextKey = string.Empty;

        /// <summary>
        /// IsLoading stays true until the first config reaches OnGetCorrectInfoSuccess.
        /// </summary>
        public TimeSynchronizationSettingItemViewModel()
        {
            IsSingleZoneButton = true;
            IsLoading = true;
            RegisterLanguageChangedHandler(LanguageChanged);
        }

        public override void OnLoaded()
        {
            base.OnLoaded();
            // Unsubscribing first keeps a single handler even if OnLoaded runs more than once.
            MessageCenter.Instance.Unsubscribe("QuickConfigImportResultChanged", OnQuickConfigImportResultChanged);
            MessageCenter.Instance.Subscribe("QuickConfigImportResultChanged", OnQuickConfigImportResultChanged);
        }

        void LanguageChanged(object sender, Config.LanguageType e)
        {
            Title = ResourceDictionaryManager.GetResource(TitleResourceName);
            CurrentStatusDesc = ResourceDictionaryManager.GetResource(_currentStatusDescKey);
            TimeSynchronizationModeToolTipText = ResourceDictionaryManager.GetResource(_currentTimeSynchronizationModeToolTipTextKey);
        }

        /// <summary>
        /// Removes the previous device's push handler and resets _isSubscribed, so the next
        /// successful read subscribes for the new device. The request is built from aok, not from
        /// the deviceModel argument.
        /// </summary>
        protected override void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            
            Title = ResourceDictionaryManager.GetResource(TitleResourceName);
            if (_currentDeviceModel != null)
            {
                WebSocketManager.Instance.UnregisterTopicHandler(
                    _currentDeviceModel.Sn, MessageTopic.TimeChanged, WsHandlerTag);
            }
            _currentDeviceModel = null;
            _isSubscribed = false;
            new TimeManagerService(aok).GetCorrectTimeInfo(
OnGetCorrectInfoSuccess, OnGetFailed);
        }

        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.TimeSynchronizationManager;
        }

        /// <summary>
        /// Replaces any earlier TimeChanged handler with one for aok's SN and records aok in
        /// _currentDeviceModel for later removal.
        /// </summary>
        private void RegisterSubscribes()
        {
            if (_currentDeviceModel != null)
            {
                WebSocketManager.Instance.UnregisterTopicHandler(
                    _currentDeviceModel.Sn, MessageTopic.TimeChanged, WsHandlerTag);
            }

            _currentDeviceModel = aok;

            string deviceSn = aok?.Sn;
            WebSocketManager.Instance.RegisterTopicHandler(
                deviceSn,
                MessageTopic.TimeChanged,
                true,
                (topic, sn, data) =>
                {
                    // The pushed payload is UTF-8 JSON wrapping a CorrectTimeConfig. It goes
                    // through the same handler as a requested result, and because _isSubscribed is
                    // already true, no second registration happens.
                    if (topic == MessageTopic.TimeChanged.ToString())
                    {
                        string json = Encoding.UTF8.GetString(data.Span);
                        var message = iJsonConvert.DeserializeObject<WSMessage<CorrectTimeConfig>>(json);
                        NLogHelper.LogDebug($"收到消息:{message}");
                        if (message != null)
                        {
                            OnGetCorrectInfoSuccess(message.data);
                        }
                    }
                },
                WsHandlerTag);
        }

        /// <summary>
        /// Only an enabled NTP service changes anything: it shows the NtpM icon and tooltip.
        /// Whenever this callback runs, it can replace the icon chosen by OnGetCorrectInfoSuccess;
        /// a disabled service leaves the card as it is.
        /// </summary>
        private void OnGetNtpServiceInfoSuccess(NTPServiceInfo serviceInfo)
        {

            if (serviceInfo.Enable)
            {
                    IsDisplayTimeSynchronizationModeImage = true;
                    LeftUpImagePath = ResourceDictionaryManager.GetResourceObj<ImageSource>("Toolkit.SingleImageButtonNTPPDrawingImage");
                    TimeSynchronizationModeToolTipText = ResourceDictionaryManager.GetResource("Monitor_NtpM");
                    _currentTimeSynchronizationModeToolTipTextKey = "Monitor_NtpM";

            }
        }
        /// <summary>
        /// Picks the status in priority order: disabled sync, then NTP, then LoRa server, and
        /// otherwise manual. GPS is then applied on top, and the LoRa client icon last. Example:
        /// Enabled true, Ntp.Enable with status 1, and Gps.Enable with status 0 ends as
        /// "Time_GPSError" with IsError true and the image hidden.
        /// </summary>
        private void OnGetCorrectInfoSuccess(CorrectTimeConfig config)
        {
            // Any Enabled value other than true is shown as manual time.
            if (config.Enabled != true)
            {
                _currentStatusDescKey = "Time_Hand";
                CurrentStatusDesc = ResourceDictionaryManager.GetResource(_currentStatusDescKey);
                IsError = false;
                LeftUpImagePath = null;
                

            }
            else if (config.Ntp.Enable)
            {
                // Status 1 means synchronized; any other value selects the error text and sets
                // IsError.
                _currentStatusDescKey = config.Ntp.SyncStatus.Status == 1L ? "Time_NTP" : "Time_NTPError";
                CurrentStatusDesc = ResourceDictionaryManager.GetResource(_currentStatusDescKey);
                IsError = config.Ntp.SyncStatus.Status == 1L ? false : true;

                LeftUpImagePath = null;
                // A non-empty NtpDeviceSN switches the icon to NtpS; otherwise the image path
                // stays null.
                if (!string.IsNullOrEmpty(config.Ntp.NtpDeviceSN))
                {
                    IsDisplayTimeSynchronizationModeImage = true;
                    LeftUpImagePath = ResourceDictionaryManager.GetResourceObj<ImageSource>("Toolkit.SingleImageButtonNTPSDrawingImage");
                    TimeSynchronizationModeToolTipText = ResourceDictionaryManager.GetResource("Monitor_NtpS");
                    _currentTimeSynchronizationModeToolTipTextKey = "Monitor_NtpS";
                }
               

            }
            else if (config.Lora != null && config.Lora.Enable && config.Lora.Mode == ModeType.Server &&
                aok != null && aok.SFConfig != null && aok.SFConfig.ConfigInfo != null &&
                aok.SFConfig.ConfigInfo.RadioFrequencyManage != null && aok.SFConfig.ConfigInfo.RadioFrequencyManage.IsSupportLoraInfo)
            {

                // This branch is reached only when the device reports IsSupportLoraInfo; without
                // that, the config falls through to manual.
                _currentStatusDescKey = config.Lora.SyncStatus.Status == 1L ? "Time_Lora" : "Time_LoraError";
                CurrentStatusDesc = ResourceDictionaryManager.GetResource(_currentStatusDescKey);
                IsError = config.Lora.SyncStatus.Status == 1L ? false : true;

                LeftUpImagePath = ResourceDictionaryManager.GetResourceObj<ImageSource>("Toolkit.SingleImageButtonLoraSDrawingImage");
                IsDisplayTimeSynchronizationModeImage = true;
                TimeSynchronizationModeToolTipText = ResourceDictionaryManager.GetResource("Monitor_LoraS");
                _currentTimeSynchronizationModeToolTipTextKey = "Monitor_LoraS";
                
            }
            else
            {
                _currentStatusDescKey = "Time_Hand";
                CurrentStatusDesc = ResourceDictionaryManager.GetResource(_currentStatusDescKey);
                IsError = false;
                LeftUpImagePath = null;
            }

            // GPS overrides the text and error flag set by whichever branch ran above, and hides
            // the image.
            if (config.Gps.Enable)
            {
                _currentStatusDescKey = config.Gps.SyncStatus.Status == 1L ? "Time_GPS" : "Time_GPSError";
                CurrentStatusDesc = ResourceDictionaryManager.GetResource(_currentStatusDescKey);
                IsError = config.Gps.SyncStatus.Status == 1L ? false : true;

                IsDisplayTimeSynchronizationModeImage = false;
                LeftUpImagePath = null;
            }
           
                // An NTP service query is started for every config received, whether requested or
                // pushed.
                new TimeManagerService(aok).GetNTPServiceInfo(
OnGetNtpServiceInfoSuccess, OnGetNtpServiceFailed);
           
            // This runs after the GPS step, so the LoraP icon and tooltip are shown even when GPS
            // had hidden the image.
            if (config.Lora != null && config.Lora.Enable && config.Lora.Mode == ModeType.Client &&
                aok != null && aok.SFConfig != null && aok.SFConfig.ConfigInfo != null &&
                aok.SFConfig.ConfigInfo.RadioFrequencyManage != null && aok.SFConfig.ConfigInfo.RadioFrequencyManage.IsSupportLoraInfo )
            {
                IsDisplayTimeSynchronizationModeImage = true;
                LeftUpImagePath = ResourceDictionaryManager.GetResourceObj<ImageSource>("Toolkit.SingleImageButtonLoraPDrawingImage");
                TimeSynchronizationModeToolTipText = ResourceDictionaryManager.GetResource("Monitor_LoraM");
                _currentTimeSynchronizationModeToolTipTextKey = "Monitor_LoraM";
            }
            // Clears the loading state and subscribes for pushes only on the first config since
            // the last device update.
            IsLoading = false;
            if (!_isSubscribed)
            {
                _isSubscribed = true;
                RegisterSubscribes();
            }
        }
        private void OnGetFailed(int errorCode)
        {
            NLogHelper.LogDebug(LogModuleType.Control, $"[{aok?.Sn}] GetCorrectTimeInfo 异步获取终端对时状态");
        }

        private void OnGetNtpServiceFailed(int errorCode)
        {
            NLogHelper.LogDebug(LogModuleType.Control, $"[{aok?.Sn}] OnGetFailed 异步获取对时服务状态");
        }

        /// <summary>
        /// e.Data must be a non-empty string equal to aok.Sn under ordinal comparison; any other
        /// message is ignored. On a match, the config is requested again and handled like the first
        /// read.
        /// </summary>
        private void OnQuickConfigImportResultChanged(object sender, MessageEventArgs e)
        {
            string deviceSN = e.Data as string;
            if (string.IsNullOrEmpty(deviceSN))
            {
                return;
            }

            if (aok == null || !string.Equals(deviceSN, aok.Sn, StringComparison.Ordinal))
            {
                return;
            }

            IsLoading = true;
            new TimeManagerService(aok).GetCorrectTimeInfo(OnGetCorrectInfoSuccess, OnGetFailed);
        }

        /// <summary>
        /// Removes both the WebSocket and MessageCenter handlers before the base cleanup. Clearing
        /// _currentDeviceModel stops a second call from unregistering again.
        /// </summary>
        public override void OnUnLoad()
        {
            if (_currentDeviceModel != null)
            {
                WebSocketManager.Instance.UnregisterTopicHandler(
                    _currentDeviceModel.Sn, MessageTopic.TimeChanged, WsHandlerTag);
                _currentDeviceModel = null;
            }
            MessageCenter.Instance.Unsubscribe("QuickConfigImportResultChanged", OnQuickConfigImportResultChanged);
            base.OnUnLoad();
        }
    }
}
