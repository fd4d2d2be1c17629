/*
 * Backs the about-screen panel for the selected display device. On each device change it starts
 * time zone and clock, storage, memory, firmware, receive card and debug reads together, and
 * exposes the results as bindable text and flags. Callback APIs are wrapped in
 * TaskCompletionSource so GetInfo can join them with Task.WhenAll into one bool array that is all
 * true only on a complete readback. Two request counters plus the device serial number drop late
 * replies for an earlier device or an unloaded view. U-disk events from the message center and
 * WebSocket trigger a storage refresh, and OnUnLoad removes these subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.JTTraffic;
using Brireria.Bll.TbPublicSdk;
using brireria.Core.Device;
using brireria.Core.Device.Control.PlayControl.Model;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using Brireria.Core.Device.Control.TimeManager.Model;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.ViewModel.Home;
using NodaTime;
using NodaTime.TimeZones;
using Brireria.Base.Utils.Models;
using Brireria.Base.Threading;
using Brireria.UI.MonitorControl.Helper;

using Brireria.UI.ModelMapping.Mapping;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    public class AboutScreenViewModel : AbsSettingControlViewModel
    {
        /// <summary>
        /// Storage entries are matched on their Type text with ordinal equality, so only these
        /// exact values split the internal disk from the U-disks.
        /// </summary>
        private const string DiskLocal = "LOCAL";
        private const string DiskExternal = "EXTERNAL";
        /// <summary>
        /// Protocol value that ResolveProtocolDisplayName maps to the XinGuoBiao resource key, next
        /// to the single-bit values it also handles.
        /// </summary>
        private const int XinGuoBiaoProtocolValue = 71;
        /// <summary>
        /// Placeholder shown in every debug field and in other fields whenever a value is missing,
        /// failed or timed out.
        /// </summary>
        private const string DisplayFallback = "--";
        /// <summary>
        /// Bytes in one GiB (1024^3) and one MiB (1024^2); values at or above one GiB are shown in
        /// GB, all others in MB.
        /// </summary>
        private const int GBToByteInt = 1073741824;
        private const int MBToByteInt = 1048576;
        /// <summary>
        /// Consumer tags passed to the WebSocket manager so these two handlers can be removed by
        /// tag without touching other consumers of the same topics.
        /// </summary>
        private const string UdiskMountWsTag = "AboutScreenDetail_udisk_mount";
        private const string UdiskRemountWsTag = "AboutScreenDetail_udisk_remount";

        /// <summary>
        /// Guards against subscribing to the message center more than once, since
        /// OnUpdateDeviceModel runs on every device change.
        /// </summary>
        private bool _udiskMessageSubscribed;
        /// <summary>
        /// Serial number the U-disk WebSocket handlers are currently registered under, kept so they
        /// can be removed on the next device change or on unload.
        /// </summary>
        private string? _udiskWsSn;
        /// <summary>
        /// Bumped with Interlocked for each debug read and on unload; a debug reply is applied only
        /// while its captured token still equals this value.
        /// </summary>
        private int _debugRequestToken;
        /// <summary>
        /// Bumped by each version read, each device change and unload, so only the newest firmware
        /// reply for the shown device reaches CurrentVersionInfo.
        /// </summary>
        private long _versionDisplayRequest;
        private FirmwareVersionInfo? _currentVersionInfo;

        public FirmwareVersionInfo? CurrentVersionInfo
        {
            get => _currentVersionInfo;
            set => SetProperty(ref _currentVersionInfo, value);
        }

        private DeviceModel _currentDevice;

        public DeviceModel CurrentDevice
        {
            get => _currentDevice;
            set => SetProperty(ref _currentDevice, value);
        }
        private ReceiveCard? _currentReceiveCardInfo;

        public ReceiveCard? CurrentReceiveCardInfo
        {
            get => _currentReceiveCardInfo;
            set => SetProperty(ref _currentReceiveCardInfo, value);
        }

        private bool _hasExternalDisk;

        public bool HasExternalDisk
        {
            get => _hasExternalDisk;
            set => SetProperty(ref _hasExternalDisk, value);
        }

        private ObservableCollection<UDiskStorageItem> _externalDisks = new();

        public ObservableCollection<UDiskStorageItem> ExternalDisks
        {
            get => _externalDisks;
            set => SetProperty(ref _externalDisks, value);
        }

        private bool _isShowJtDebugModule;

        public bool IsShowJtDebugModule
        {
            get => _isShowJtDebugModule;
            set => SetProperty(ref _isShowJtDebugModule, value);
        }

        private bool _isShowDebugServerIp;

        public bool IsShowDebugServerIp
        {
            get => _isShowDebugServerIp;
            set => SetProperty(ref _isShowDebugServerIp, value);
        }

        private bool _isTbPublicSdk;

        public bool IsTbPublicSdk
        {
            get => _isTbPublicSdk;
            set => SetProperty(ref _isTbPublicSdk, value);
        }

        /// <summary>
        /// The debug text fields start at the placeholder so the panel shows dashes until a public
        /// SDK or protocol reply arrives.
        /// </summary>
        private string _debugConfigModeText = DisplayFallback;

        public string DebugConfigModeText
        {
            get => _debugConfigModeText;
            set => SetProperty(ref _debugConfigModeText, value);
        }

        private string _debugHostLabelText = DisplayFallback;

        public string DebugHostLabelText
        {
            get => _debugHostLabelText;
            set => SetProperty(ref _debugHostLabelText, value);
        }

        private string _debugWorkModeText = DisplayFallback;

        public string DebugWorkModeText
        {
            get => _debugWorkModeText;
            set => SetProperty(ref _debugWorkModeText, value);
        }

        private string _debugServerIpText = DisplayFallback;

        public string DebugServerIpText
        {
            get => _debugServerIpText;
            set => SetProperty(ref _debugServerIpText, value);
        }

        private string _debugPortText = DisplayFallback;

        public string DebugPortText
        {
            get => _debugPortText;
            set => SetProperty(ref _debugPortText, value);
        }

        private string _debugProtocolText = DisplayFallback;

        public string DebugProtocolText
        {
            get => _debugProtocolText;
            set => SetProperty(ref _debugProtocolText, value);
        }

        private string _debugEncryptionText = DisplayFallback;

        public string DebugEncryptionText
        {
            get => _debugEncryptionText;
            set => SetProperty(ref _debugEncryptionText, value);
        }

        /// <summary>
        /// Defaults to shown; GetInfo overrides it from the device's config and keeps true when any
        /// part of that config path is null.
        /// </summary>
        private bool _isShowSenderCardFpga = true;

        public bool IsShowSenderCardFpga
        {
            get => _isShowSenderCardFpga;
            set => SetProperty(ref _isShowSenderCardFpga, value);
        }


        public AboutScreenViewModel()
        {
        }

        /// <summary>
        /// After the base stores the parent callback, the parent is told to hide its apply button,
        /// which matches OnApply doing nothing.
        /// </summary>
        public override void SetOnUpdateParentHandle(Action<MonitorHomeSettingUpdateInfo> onUpdateParentHandle)
        {
            base.SetOnUpdateParentHandle(onUpdateParentHandle);

            // 隐藏保存按钮
            OnUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo()
            {
                IsShowApplyBtn = false,
            });
        }

        /// <summary>
        /// Order matters here: the old serial is captured before new handlers are registered, so
        /// the old device's WebSocket handlers are removed first and _udiskWsSn ends up on the new
        /// device. The version counter is bumped before the read starts, so any reply still pending
        /// for the previous device is ignored. The read itself is fire-and-forget; only its
        /// tracking report awaits it.
        /// </summary>
        protected override void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            base.OnUpdateDeviceModel(deviceModel);

            var previousSn = _udiskWsSn;
            _versionDisplayRequest++;
            CurrentDevice = deviceModel;
            NLogHelper.LogDebug("更新设备信息");
            MonitorControlTrackingUtil.TrackDeviceEntryClick(TerminalControlOperationType.SettingsDeviceAbout, deviceModel);
            UnregisterUdiskWebSocketTopics(previousSn);
            EnsureUdiskMessageSubscribe();
            RegisterUdiskWebSocketTopics(deviceModel?.Sn);
            _ = TrackReadDeviceInfoAsync(deviceModel);
            ExternalDisks.Clear();
            HasExternalDisk = false;
            ResetDebugDisplay();
            IsShowJtDebugModule = deviceModel != null && deviceModel.IsJtDevice();
        }

        /// <summary>
        /// Awaits the full readback and reports one tracking event whose success flag is true only
        /// when all six reads succeeded.
        /// </summary>
        private async Task TrackReadDeviceInfoAsync(DeviceModel? deviceModel)
        {
            var bAry = await GetInfo(deviceModel);
           
            MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.SettingsDeviceReadbackControlScreen,
                deviceModel, bAry.All(x => x), "", "");
        }
        /// <summary>
        /// Starts all six reads without awaiting any of them, so they run side by side; the
        /// returned task completes once every read has reported. CurrentDevice must already be set,
        /// because the time zone load reads its Platform and config directly. The network and
        /// play-control singletons are pointed at the device first, since the storage, memory and
        /// receive card reads go through PlayControlService.Instance.
        /// </summary>
        private Task<bool[]> GetInfo(DeviceModel deviceModel)
        {
            var tLoadTimeZoneTask = LoadTimeZone(CurrentDevice.Platform);
            IsShowSenderCardFpga = CurrentDevice?.SFConfig?.ConfigInfo?.DeviceInfo?.DisplaySenderFpgaVer ?? true;
            NetWorkService.Instance.SetDeviceModel(deviceModel);
            PlayControlService.Instance.SetDeviceModel(deviceModel);
            // 获取存储信息
            var storage = GetStorageInfo();
            var version = GetVersionInfo(deviceModel?.Sn);

            // 获取内存信息
            var memory = GetMemoryInfo();
            //获取接收卡信息
            var receiveCard = GetReceiveCardInfo(deviceModel);
            var debug = GetDebugInfo(deviceModel);
            return Task.WhenAll(tLoadTimeZoneTask, storage, memory,
                receiveCard, version, debug);
        }

        /// <summary>
        /// The counter is taken before any early return, so even a request with no serial
        /// supersedes older pending ones.
        /// </summary>
        private async Task<bool> GetVersionInfo(string requestSn)
        {
            var displayRequest = ++_versionDisplayRequest;
            if (string.IsNullOrWhiteSpace(requestSn))
            {
                return false;
            }

            var result = await PlayControlService.Instance.GetFirmwareVersionInfoAsync();
            var data = result.Data;
            // The serial in the response envelope is preferred; the serial inside the data is used
            // only when the envelope has none.
            var responseSn = !string.IsNullOrWhiteSpace(result.Sn)
                ? result.Sn
                : data?.Sn;
            // Success needs a response serial that equals the requested one exactly, and a data
            // serial that is either empty or the same. For example, a request for "A" answered
            // with envelope serial "A" and data serial "B" fails, is logged, and returns false.
            if (result.IsSuccess
                && data != null
                && !string.IsNullOrWhiteSpace(responseSn)
                && string.Equals(requestSn, responseSn, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(data.Sn) || string.Equals(responseSn, data.Sn, StringComparison.Ordinal)))
            {
                // The device cache is updated even when this reply is stale for display, so the
                // firmware info is not lost for the device it belongs to.
                DeviceManager.Instance.UpdateDeviceStatusInfo(responseSn, new DeviceUpdateModel { FirmwareVersionInfo = data });
                // Shown only if no newer version request started meanwhile and the answering
                // device is still the one on screen.
                if (displayRequest == _versionDisplayRequest
                    && string.Equals(responseSn, CurrentDevice?.Sn, StringComparison.Ordinal))
                {
                    CurrentVersionInfo = data;
                }

                return true;
            }

            NLogHelper.LogDebug("获取固件信息失败或设备标识不一致");
            return false;
        }


        /// <summary>
        /// Completes with true only when a receive card was read. When the screen config supports
        /// port info, it first asks for the first linked scan board and narrows the request to that
        /// board's port and connected index. Otherwise, or if that lookup fails, it sends the
        /// default region request built below. The returned task ends in the private overload's
        /// callback, so it depends on PlayControlService answering.
        /// </summary>
        private Task<bool> GetReceiveCardInfo(DeviceModel deviceModel)
        {
            var tcs = new TaskCompletionSource<bool>();
            var info = new ReceiveCardGetInfo();
            // Default region request, used unchanged whenever no linked scan board is found.
            info.ReceiveCardList.Add(new ReceiveCardRegionModel() { PortIndex = 255, ConnectedIndex = 65535 });
            // SFConfig is null-checked, but ConfigInfo and ScreenConfig beneath it are read
            // without checks.
            if (CurrentDevice != null && CurrentDevice.SFConfig != null && CurrentDevice.SFConfig.ConfigInfo.ScreenConfig.PortInfoConfiguration)
            {
                ScreenControlService.Instance.SetDeviceModel(deviceModel);
                ScreenControlService.Instance.GetFirstLinkScanBoardCardInfo(result =>
                {
                    if (result != null && result.IsSuccess)
                    {
                        ScanBoardSize scanBoardSize = result.Data;
                        if (scanBoardSize != null)
                        {
                            // The default region is replaced rather than added to, so only the
                            // linked board's receive card is requested.
                            info.ReceiveCardList.Clear();
                            info.ReceiveCardList.Add(new ReceiveCardRegionModel() { PortIndex = scanBoardSize.PortIndex, ConnectedIndex = scanBoardSize.ConnectedIndex });
                            NLogHelper.LogDebug($"获取屏幕有连接的网口成功，获取接收卡{scanBoardSize.PortIndex}-{scanBoardSize.ConnectedIndex}信息");
                            GetReceiveCardInfo(info, tcs);
                            return;
                        }
                    }
                    NLogHelper.LogDebug($"获取屏幕有连接的网口失败，默认获取");
                    GetReceiveCardInfo(info, tcs);
                });
            }
            else
            {
                NLogHelper.LogDebug($"当前设备不支持屏幕控制，默认获取");
                GetReceiveCardInfo(info, tcs);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Wraps the callback memory read; on success both memory setters also refresh their GB/MB
        /// text.
        /// </summary>
        private Task<bool> GetMemoryInfo()
        {
            var tcs = new TaskCompletionSource<bool>();
            PlayControlService.Instance.GetMemoryInfo(result =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("获取内存信息成功");
                    AvailableMemory = result.Data.AvailableMemory;
                    TotalMemory = result.Data.TotalMemory;
                    tcs.SetResult(true);
                }
                else
                {
                    NLogHelper.LogDebug("获取内存信息失败");
                    tcs.SetResult(false);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// On success the totals are zeroed first, so a reply with no LOCAL entry leaves capacity
        /// at zero rather than the previous device's figures. Each EXTERNAL entry becomes one
        /// U-disk row with formatted sizes. Only the first LOCAL entry counts. A missing
        /// StorageInfos list is treated as empty, which clears the U-disk list and hides its
        /// section.
        /// </summary>
        private Task<bool> GetStorageInfo()
        {
            var tcs = new TaskCompletionSource<bool>();
            PlayControlService.Instance.GetStorageInfo(result =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("获取存储信息成功");

                    // Total is set before used, and each setter recomputes Percent from the other
                    // field's current value.
                    TotalDiskCapacity = 0;
                    UsedDiskCapacity = 0;

                    var storages = result.Data.StorageInfos ?? new List<StorageInfo>();
                    var local = storages.FirstOrDefault(x => x.Type == DiskLocal);
                    if (local != null)
                    {
                        TotalDiskCapacity = local.DiskTotalSize;
                        // Used space is derived as total minus available, for example 8 GiB total
                        // with 5.5 GiB available gives 2.5 GiB used.
                        UsedDiskCapacity = local.DiskTotalSize - local.DiskAvailableSize;
                    }

                    var udiskItems = storages
                        .Where(x => x.Type == DiskExternal)
                        .Select(x => new UDiskStorageItem
                        {
                            Name = x.Name ?? string.Empty,
                            AvailableSizeString = FormatCapacity(x.DiskAvailableSize),
                            TotalSizeString = FormatCapacity(x.DiskTotalSize)
                        })
                        .ToList();
                    // The collection is cleared and refilled in place rather than replaced, so
                    // bindings to ExternalDisks keep the same instance.
                    ExternalDisks.Clear();
                    foreach (var item in udiskItems)
                    {
                        ExternalDisks.Add(item);
                    }

                    HasExternalDisk = ExternalDisks.Count > 0;

                    tcs.SetResult(true);
                }
                else
                {
                    NLogHelper.LogDebug("获取存储信息失败");
                    tcs.SetResult(false);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Loads the debug panel for the device and returns a task that is true only if both the
        /// public SDK read and the protocol read succeed within the timeout. A null device resets
        /// the panel and counts as success. A non-JT device has no protocol read, which counts as
        /// done. If it does not support the TB public SDK either, the panel shows placeholders and
        /// the result is false. A JT device reads both values through PartialUpdateService.
        /// </summary>
        private Task<bool> GetDebugInfo(DeviceModel deviceModel)
        {
            // Captures a fresh token; every callback below checks it through IsCurrentDebugRequest
            // before changing the panel.
            var requestToken = Interlocked.Increment(ref _debugRequestToken);
            if (deviceModel == null)
            {
                ResetDebugDisplay();
                IsShowJtDebugModule = false;
                return Task.FromResult(true);
            }

            var isJtDevice = deviceModel.IsJtDevice();
            var isTbPublicSdk = deviceModel.IsTbPublicSdkSupported();
            IsTbPublicSdk = isTbPublicSdk;
            IsShowJtDebugModule = isJtDevice;

            var requestSn = deviceModel.Sn;
            var protocolTcs = new TaskCompletionSource<bool>();
            if (!isJtDevice)
            {
                protocolTcs.TrySetResult(true);
                var publicSdkTcs = new TaskCompletionSource<bool>();
                if (!isTbPublicSdk)
                {
                    ApplyPublicSdkFailed();
                    publicSdkTcs.TrySetResult(false);
                    return CompleteDebugLoadAsync(requestToken, requestSn, publicSdkTcs, protocolTcs);
                }
                // Started without awaiting; the read completes publicSdkTcs itself, and
                // CompleteDebugLoadAsync waits on it with the timeout.
                _ = ReadTbPublicSdkAsync(deviceModel, requestToken, requestSn, publicSdkTcs);
                return CompleteDebugLoadAsync(requestToken, requestSn, publicSdkTcs, protocolTcs);
            }

            PartialUpdateService.Instance.SetDeviceModel(deviceModel);
            var publicSdkTcs2 = new TaskCompletionSource<bool>();
            PartialUpdateService.Instance.GetPublicSDK(result =>
            {
                // Replies are posted to the UI dispatcher before bound properties are touched. A
                // stale reply completes its source with false so the waiting task still finishes.
                UiDispatcherProvider.Post(() =>
                {
                    if (!IsCurrentDebugRequest(requestToken, requestSn))
                    {
                        publicSdkTcs2.TrySetResult(false);
                        return;
                    }

                    if (result != null && result.IsSuccess && result.Data != null)
                    {
                        ApplyPublicSdk(result.Data);
                        publicSdkTcs2.TrySetResult(true);
                    }
                    else
                    {
                        NLogHelper.LogDebug("获取公网SDK信息失败");
                        ApplyPublicSdkFailed();
                        publicSdkTcs2.TrySetResult(false);
                    }
                });
            });

            PartialUpdateService.Instance.GetSwitchingProtocol(result =>
            {
                UiDispatcherProvider.Post(() =>
                {
                    if (!IsCurrentDebugRequest(requestToken, requestSn))
                    {
                        protocolTcs.TrySetResult(false);
                        return;
                    }

                    if (result != null && result.IsSuccess && result.Data != null)
                    {
                        DebugProtocolText = ResolveProtocolDisplayName(result.Data.Protocol);
                        protocolTcs.TrySetResult(true);
                    }
                    else
                    {
                        NLogHelper.LogDebug("获取切换协议信息失败");
                        DebugProtocolText = DisplayFallback;
                        protocolTcs.TrySetResult(false);
                    }
                });
            });

            return CompleteDebugLoadAsync(requestToken, requestSn, publicSdkTcs2, protocolTcs);
        }

        /// <summary>
        /// Reads TB public SDK settings through the factory-chosen service. It resumes off the UI
        /// thread and then posts the result handling back to the dispatcher. A successful reply
        /// with no data is shown through a placeholder model built from the fallback text.
        /// Encryption text is shown only when the model reports it as configured. A failed reply
        /// clears the panel to placeholders.
        /// </summary>
        private async Task ReadTbPublicSdkAsync(
            DeviceModel deviceModel,
            int requestToken,
            string requestSn,
            TaskCompletionSource<bool> resultSource)
        {
            var result = await TbPublicSdkServiceFactory.Create(deviceModel)
                .GetAsync(deviceModel)
                .ConfigureAwait(false);

            UiDispatcherProvider.Post(() =>
            {
                if (!IsCurrentDebugRequest(requestToken, requestSn))
                {
                    resultSource.TrySetResult(false);
                    return;
                }

                if (result.IsSuccess)
                {
                    var model = result.Data == null
                        ? new TbPublicSdkAboutModel(DisplayFallback, DisplayFallback, false, true)
                        : result.Data.MapTo<TbPublicSdkAboutModel>();
                    // Both labels use the same choice: the IP address resource when the model
                    // holds an IP, otherwise the domain option resource.
                    DebugConfigModeText = model.IsIpAddress
                        ? ResourceDictionaryManager.GetResource("Upgrade_IpAddress")
                        : ResourceDictionaryManager.GetResource("TbPublicSdk_DomainOption");
                    DebugHostLabelText = model.IsIpAddress
                        ? ResourceDictionaryManager.GetResource("Upgrade_IpAddress")
                        : ResourceDictionaryManager.GetResource("TbPublicSdk_DomainOption");
                    DebugWorkModeText = model.Host;
                    DebugEncryptionText = !model.IsConfigured
                        ? DisplayFallback
                        : result.Data.IsEncrypt
                        ? ResourceDictionaryManager.GetResource("TbPublicSdk_EncryptEnabled")
                        : ResourceDictionaryManager.GetResource("TbPublicSdk_EncryptDisabled");
                    DebugPortText = model.Port;
                    resultSource.TrySetResult(true);
                }
                else
                {
                    ApplyPublicSdkFailed();
                    resultSource.TrySetResult(false);
                }
            });
        }

        /// <summary>
        /// Waits up to 8 seconds for both debug reads. On timeout it returns false right away and
        /// posts a cleanup that puts placeholders into any field whose read has not reported, then
        /// completes that source with false. TrySetResult is used throughout because a late reply
        /// and this cleanup may both try to complete the same source; whichever comes first wins.
        /// If both reads finish in time, the result is true only when both reported true.
        /// </summary>
        private async Task<bool> CompleteDebugLoadAsync(
            int requestToken,
            string requestSn,
            TaskCompletionSource<bool> publicSdkTcs,
            TaskCompletionSource<bool> protocolTcs)
        {
            var timeout = Task.Delay(TimeSpan.FromSeconds(8));
            var debugTasks = Task.WhenAll(publicSdkTcs.Task, protocolTcs.Task);
            var completed = await Task.WhenAny(debugTasks, timeout).ConfigureAwait(false);
            if (completed == timeout)
            {
                UiDispatcherProvider.Post(() =>
                {
                    // If the view moved to another device or unloaded, the current panel is left
                    // alone and both sources are just closed.
                    if (!IsCurrentDebugRequest(requestToken, requestSn))
                    {
                        publicSdkTcs.TrySetResult(false);
                        protocolTcs.TrySetResult(false);
                        return;
                    }

                    if (!publicSdkTcs.Task.IsCompleted)
                    {
                        ApplyPublicSdkFailed();
                        publicSdkTcs.TrySetResult(false);
                    }

                    if (!protocolTcs.Task.IsCompleted)
                    {
                        DebugProtocolText = DisplayFallback;
                        protocolTcs.TrySetResult(false);
                    }
                });
                return false;
            }

            var results = await debugTasks.ConfigureAwait(false);
            return results.All(x => x);
        }

        /// <summary>
        /// The serial is compared case-insensitively here, while GetVersionInfo compares serials
        /// exactly.
        /// </summary>
        private bool IsCurrentDebugRequest(int requestToken, string requestSn)
        {
            return requestToken == _debugRequestToken
                && CurrentDevice != null
                && string.Equals(CurrentDevice.Sn, requestSn, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A nonzero IsClient selects client mode, and the server IP row is shown only in that
        /// mode. A blank IP or a port of zero or less shows the placeholder, for example port 0
        /// displays "--". Encryption is not part of this reply, so it stays at the placeholder.
        /// </summary>
        private void ApplyPublicSdk(PublicSdk publicSdk)
        {
            var isClient = publicSdk.IsClient != 0;
            DebugWorkModeText = isClient
                ? ResourceDictionaryManager.GetResource("Debugging_Client")
                : ResourceDictionaryManager.GetResource("Debugging_Server");
            IsShowDebugServerIp = isClient;
            DebugServerIpText = string.IsNullOrWhiteSpace(publicSdk.IP) ? DisplayFallback : publicSdk.IP;
            DebugPortText = publicSdk.Port > 0 ? publicSdk.Port.ToString() : DisplayFallback;
            DebugEncryptionText = DisplayFallback;
        }

        /// <summary>
        /// Resets every public SDK field and hides the server IP row; the protocol text is left as
        /// it is.
        /// </summary>
        private void ApplyPublicSdkFailed()
        {
            DebugWorkModeText = DisplayFallback;
            DebugConfigModeText = DisplayFallback;
            DebugHostLabelText = DisplayFallback;
            DebugServerIpText = DisplayFallback;
            DebugPortText = DisplayFallback;
            DebugEncryptionText = DisplayFallback;
            IsShowDebugServerIp = false;
        }

        /// <summary>
        /// Full reset of the debug panel, which is the public SDK reset plus the protocol text.
        /// </summary>
        private void ResetDebugDisplay()
        {
            ApplyPublicSdkFailed();
            DebugProtocolText = DisplayFallback;
        }

        /// <summary>
        /// Maps a protocol number to a localized name. For example 8 becomes the Debugging_LanNing
        /// resource. A value outside the listed six, such as 3, gives "--". So does a key whose
        /// resource text is blank.
        /// </summary>
        private static string ResolveProtocolDisplayName(int protocol)
        {
            var resourceKey = protocol switch
            {
                1 => "Debugging_Nova",
                2 => "Debugging_SanSi",
                4 => "Debugging_HaiXin",
                8 => "Debugging_LanNing",
                16 => "Debugging_DianKe",
                XinGuoBiaoProtocolValue => "Debugging_XinGuoBiao",
                _ => null
            };

            if (resourceKey == null)
            {
                return DisplayFallback;
            }

            var display = ResourceDictionaryManager.GetResource(resourceKey);
            return string.IsNullOrWhiteSpace(display) ? DisplayFallback : display;
        }

        private void EnsureUdiskMessageSubscribe()
        {
            if (_udiskMessageSubscribed)
            {
                return;
            }
            // Bound to the DataBind dispatcher priority; the handler only acts when the message
            // data is a serial number string.
            MessageCenter.Instance.Subscribe(
                "DEVICE_UDISK_MOUNT_STATUS_CHANGED",
                OnUdiskMountStatusChanged,
                false,
                DispatcherPriority.DataBind,
                default(MessageDispatchMode));
            _udiskMessageSubscribed = true;
        }

        /// <summary>
        /// Registers the mount and remount handlers for one device and records its serial. A null
        /// or empty serial only clears the record, so no handlers are left to remove later. Each
        /// handler checks the topic name again before acting, then refreshes storage only if the
        /// event belongs to the device on screen.
        /// </summary>
        private void RegisterUdiskWebSocketTopics(string? sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                _udiskWsSn = null;
                return;
            }

            var deviceSn = sn!;
            WebSocketManager.Instance.RegisterTopicHandler(
                deviceSn,
                MessageTopic.monitor_udisk_mount,
                isAsync: true,
                (topic, topicSn, _) =>
                {
                    if (topic != MessageTopic.monitor_udisk_mount.ToString())
                    {
                        return;
                    }
                    NLogHelper.LogDebug("AboutScreenDetail 收到 monitor_udisk_mount, sn=" + topicSn);
                    RefreshStorageIfCurrentDevice(topicSn);
                }, consumerTag: UdiskMountWsTag);

            WebSocketManager.Instance.RegisterTopicHandler(
                deviceSn,
                MessageTopic.monitor_udisk_remount,
                isAsync: false,
                (topic, topicSn, _) =>
                {
                    if (topic != MessageTopic.monitor_udisk_remount.ToString())
                    {
                        return;
                    }
                    NLogHelper.LogDebug("AboutScreenDetail 收到 monitor_udisk_remount, sn=" + topicSn);
                    RefreshStorageIfCurrentDevice(topicSn);
                }, consumerTag: UdiskRemountWsTag);

            _udiskWsSn = deviceSn;
        }

        /// <summary>
        /// Removes both tagged handlers for the serial. The record is cleared only when it names
        /// the same device, compared case-insensitively.
        /// </summary>
        private void UnregisterUdiskWebSocketTopics(string? sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            var manager = WebSocketManager.Instance;
            manager.UnregisterTopicHandler(sn, MessageTopic.monitor_udisk_mount, UdiskMountWsTag);
            manager.UnregisterTopicHandler(sn, MessageTopic.monitor_udisk_remount, UdiskRemountWsTag);

            if (string.Equals(_udiskWsSn, sn, StringComparison.OrdinalIgnoreCase))
            {
                _udiskWsSn = null;
            }
        }

        /// <summary>
        /// Refreshes storage when a device is on screen and the event serial is empty or equals its
        /// serial ignoring case. So an event with no serial refreshes whichever device is shown.
        /// The returned task is ignored; the storage callback updates the bound properties itself.
        /// </summary>
        private void RefreshStorageIfCurrentDevice(string? sn)
        {
            if (CurrentDevice == null || string.IsNullOrEmpty(CurrentDevice.Sn))
            {
                return;
            }

            if (!string.IsNullOrEmpty(sn) && !string.Equals(sn, CurrentDevice.Sn, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _ = GetStorageInfo();
        }

        private void OnUdiskMountStatusChanged(object? sender, MessageEventArgs args)
        {
            if (args.Data is not string topicSn)
            {
                return;
            }

            RefreshStorageIfCurrentDevice(topicSn);
        }

        /// <summary>
        /// Sends the region request and completes the caller's source once. Success needs a
        /// non-empty card list, and only its first card is shown. Otherwise the receive card
        /// section is hidden and the result is false.
        /// </summary>
        private void GetReceiveCardInfo(ReceiveCardGetInfo info, TaskCompletionSource<bool> tcs)
        {
            PlayControlService.Instance.GetReceiveCardInfo(info, result =>
            {
                if (result != null && result.IsSuccess && result.Data != null && result.Data.ReceiveCardList != null && result.Data.ReceiveCardList.Count > 0)
                {
                    NLogHelper.LogDebug("获取接收卡信息成功");
                    IsShowReceiveCardInfo = true;
                    CurrentReceiveCardInfo = result.Data.ReceiveCardList.FirstOrDefault();
                    tcs.SetResult(true);
                }
                else
                {
                    NLogHelper.LogDebug("获取接收卡信息失败");
                    IsShowReceiveCardInfo = false;
                    tcs.SetResult(false);
                }
            });
        }


        private bool _isAPLoading;

        public bool IsAPLoading
        {
            get => _isAPLoading;
            set => SetProperty(ref _isAPLoading, value);
        }

        private bool _isAPError;

        public bool IsAPError
        {
            get => _isAPError;
            set => SetProperty(ref _isAPError, value);
        }

        private string _aPErrorMsg;

        public string APErrorMsg
        {
            get => _aPErrorMsg;
            set => SetProperty(ref _aPErrorMsg, value);
        }

        private string _usedDiskCapacityString = "---";

        /// <summary>
        /// Setting used space recomputes Percent as used over total rounded to two places times
        /// 100. For example 2.5 GiB of 8 GiB gives 0.3125, rounded to 0.31, so Percent is 31. The
        /// text switches to GB at one GiB, so 536870912 bytes shows as "512.00 MB".
        /// </summary>
        private double _usedDiskCapacity;

        /// <summary>
        /// 已用的磁盘空间
        /// </summary>
        public double UsedDiskCapacity
        {

            get => _usedDiskCapacity;
            set
            {
                _usedDiskCapacity = value;
                Percent = Math.Round((_usedDiskCapacity / _totalDiskCapacity), 2) * 100;
                RaisePropertyChanged();
                if (_usedDiskCapacity >= GBToByteInt)
                {
                    UsedDiskCapacityString = string.Format("{0:0.00} GB", _usedDiskCapacity / GBToByteInt);
                }
                else
                {
                    UsedDiskCapacityString = string.Format("{0:0.00} MB", _usedDiskCapacity / MBToByteInt);
                }
            }
        }

        public string UsedDiskCapacityString
        {
            get => _usedDiskCapacityString;
            set
            {
                _usedDiskCapacityString = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Starts at 1 rather than 0 so Percent can be computed before the first storage reply.
        /// </summary>
        private double _totalDiskCapacity = 1.0F;

        private string _totalDiskCapacityString = "---";

        /// <summary>
        /// 磁盘总大小
        /// </summary>
        public double TotalDiskCapacity
        {
            get => _totalDiskCapacity;
            set
            {
                _totalDiskCapacity = value;
                Percent = Math.Round((_usedDiskCapacity / _totalDiskCapacity), 2) * 100;
                RaisePropertyChanged();
                if (_totalDiskCapacity >= GBToByteInt)
                {
                    TotalDiskCapacityString = string.Format("{0:0.00} GB", _totalDiskCapacity / GBToByteInt);
                }
                else
                {
                    TotalDiskCapacityString = string.Format("{0:0.00} MB", _totalDiskCapacity / MBToByteInt);
                }
            }
        }

        public string TotalDiskCapacityString
        {
            get => _totalDiskCapacityString;
            set
            {
                _totalDiskCapacityString = value;
                RaisePropertyChanged();
            }
        }

        private double _percent;

        public double Percent
        {
            get => _percent;
            set
            {
                _percent = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Memory setters format their text with the same GB/MB threshold as disk space but do not
        /// touch Percent.
        /// </summary>
        private double _totalMemory = 1.0F;

        private string _totalMemoryString = "---";

        /// <summary>
        /// 总内存
        /// </summary>
        public double TotalMemory
        {

            get => _totalMemory;
            set
            {
                _totalMemory = value;
                RaisePropertyChanged();
                if (_totalMemory >= GBToByteInt)
                {
                    TotalMemoryString = string.Format("{0:0.00} GB", _totalMemory / GBToByteInt);
                }
                else
                {
                    TotalMemoryString = string.Format("{0:0.00} MB", _totalMemory / MBToByteInt);
                }
            }
        }

        public string TotalMemoryString
        {
            get => _totalMemoryString;
            set
            {
                _totalMemoryString = value;
                RaisePropertyChanged();
            }
        }

        private double _availableMemory = 1.0F;
        private string _availableMemoryString = "---";

        /// <summary>
        /// 可用内存
        /// </summary>
        public double AvailableMemory
        {
            get => _availableMemory;
            set
            {
                _availableMemory = value;
                RaisePropertyChanged();
                if (_availableMemory >= GBToByteInt)
                {
                    AvailableMemoryString = string.Format("{0:0.00} GB", _availableMemory / GBToByteInt);
                }
                else
                {
                    AvailableMemoryString = string.Format("{0:0.00} MB", _availableMemory / MBToByteInt);
                }
            }
        }

        public string AvailableMemoryString
        {
            get => _availableMemoryString;
            set
            {
                _availableMemoryString = value;
                RaisePropertyChanged();
            }
        }

        private string _selectedTimeZoneName = "---";

        /// <summary>
        /// 当前时区
        /// </summary>
        public string SelectedTimeZoneName
        {
            get => _selectedTimeZoneName;
            set => SetProperty(ref _selectedTimeZoneName, value);
        }

        private DateTime? _currentTerminalTimeDate;

        /// <summary>
        /// Private setter target for the clock: each assignment also rewrites the bound display
        /// string, and null gives an empty string.
        /// </summary>
        private DateTime? CurrentTerminalTimeDate
        {
            get => _currentTerminalTimeDate;
            set
            {
                _currentTerminalTimeDate = value;
                CurrentTerminalTime = value == null ? "" : value.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        private string _currentTerminalTime = "---";

        /// <summary>
        /// 当前终端时间
        /// </summary>
        public string CurrentTerminalTime
        {
            get => _currentTerminalTime;
            set => SetProperty(ref _currentTerminalTime, value);
        }

        /// <summary>
        /// One-second ticker that advances the shown terminal time locally between readbacks; it is
        /// stopped and dropped on unload.
        /// </summary>
        private DispatcherTimer _dispatcherTimer = null;

        private bool _isOpenSummerTime;

        public bool IsOpenSummerTime
        {
            get => _isOpenSummerTime;
            set => SetProperty(ref _isOpenSummerTime, value);
        }

        private bool _isShowReceiveCardInfo;

        public bool IsShowReceiveCardInfo
        {
            get => _isShowReceiveCardInfo;
            set => SetProperty(ref _isShowReceiveCardInfo, value);
        }

        //时区列表
        private List<CustomeTimeZone>? _originalTimeZoneList;

        /// <summary>
        ///  加载时区列表
        /// </summary>
        /// <returns></returns>
        private Task<bool> LoadTimeZone(string plateform)
        {
            _originalTimeZoneList =
                TimeZoneTool.GetTimeZoneList(TimeZoneTool.GetDeviceTimeZoneType(plateform),
                    CurrentDevice.SFConfig?.ConfigInfo.TimeControl.UnifiedTimeZoneV1);
            //获取终端时区
            return GetTerminalTime();
        }

        /// <summary>
        ///  获取终端时区和时间
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetTerminalTime()
        {
            // Both display fields are blanked before the request, so a failed read leaves them
            // empty rather than showing the previous device's values.
            var tcs = new TaskCompletionSource<bool>();
            SelectedTimeZoneName = "";
            CurrentTerminalTime = "";

            NLogHelper.LogInfo(LogModuleType.Normal, "GetTerminalTime 异步获取终端时区和时间");

            // The service is built for AppContext.RequestSn(), not for the serial passed to
            // GetInfo.
            new TimeManagerService(AppContext.RequestSn()).GetZone(obj =>
            {
                OnGetTerminalTimeSuccess(obj);
                tcs.SetResult(true);
            }, arg2 =>
            {
                OnGetTerminalTimeFailed(arg2);
                tcs.SetResult(false);
            });
            return tcs.Task;
        }

        /// <summary>
        /// 获取终端时区和时间失败
        /// </summary>
        /// <param name="arg2"></param>
        private void OnGetTerminalTimeFailed(int arg2)
        {
            NLogHelper.LogError("GetTerminalTime 异步获取终端时区和时间失败");
        }

        /// <summary>
        /// 获取终端时区和时间成功
        /// </summary>
        /// <param name="obj"></param>
        private void OnGetTerminalTimeSuccess(TimeAndZone obj)
        {
            IsOpenSummerTime = obj.IsTimeOffsetEnable;
            //时区转换
            var zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(obj.timeZone);
            //当前时区标识
            string currentUTC = "UTC+00:00";

            if (zone != null)
            {
                var now = SystemClock.Instance.GetCurrentInstant();
                ZoneInterval zoneInterval = zone.GetZoneInterval(now);
                currentUTC = "UTC" + zoneInterval.WallOffset.ToString("+HH:mm", null);
            }

            //通过标识获取时区名称
            var currTimeZone = _originalTimeZoneList.FirstOrDefault(item =>
                item.TimeZoneID == obj.timeZone);
            SelectedTimeZoneName = currTimeZone?.Name ?? DisplayFallback;
            //终端时间加offset获取下发当前时间
            var now1 = ConvertIntDateTime((obj.utcTimeMillis +
                               obj.TimeOffsetValue * 1000).ToString());

            var entity = AddZoneOffsetTime(now1, currTimeZone?.TimeZoneID, currentUTC);
            CurrentTerminalTimeDate = entity;

            // A new timer is created only when none is running, so repeated readbacks do not stack
            // tickers that each add a second.
            if (_dispatcherTimer == null || _dispatcherTimer.IsEnabled == false)
            {
                //开启时间定时器
                _dispatcherTimer = new DispatcherTimer();
                _dispatcherTimer.Tick += (s, e) =>
                {
                    if (CurrentTerminalTimeDate != null)
                    {
                        CurrentTerminalTimeDate = CurrentTerminalTimeDate.Value.AddSeconds(1);
                    }
                };
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                _dispatcherTimer.Start();
            }
        }

        /// <summary>
        /// Bumps both request counters so any firmware or debug reply still in flight is ignored.
        /// It then stops the clock and removes the WebSocket handlers and the message center
        /// subscription. The subscription flag is reset, so the next device change subscribes
        /// again.
        /// </summary>
        public override void OnUnLoad()
        {
            _versionDisplayRequest++;
            base.OnUnLoad();
            Interlocked.Increment(ref _debugRequestToken);
            _dispatcherTimer?.Stop();
            _dispatcherTimer = null;

            UnregisterUdiskWebSocketTopics(_udiskWsSn);
            if (_udiskMessageSubscribed)
            {
                MessageCenter.Instance.Unsubscribe(
                    "DEVICE_UDISK_MOUNT_STATUS_CHANGED",
                    OnUdiskMountStatusChanged);
                _udiskMessageSubscribed = false;
            }
        }

        /// <summary>
        /// 十位时间戳转时间
        /// </summary>
        public DateTime ConvertIntDateTime(string stamp)
        {
            stamp = stamp.Substring(0, stamp.Length - 3);
            double seconds = stamp.ToDouble();
            var time = new DateTime(1970, 1, 1);
            return time.AddSeconds(seconds);
        }

        /// <summary>
        /// Parses an offset shaped like "UTC+HH:mm" and shifts the time by it. For example
        /// "UTC-05:30" gives "-05:30", then 5 + 30/60 = 5.5 hours, negated to -5.5. When daylight
        /// saving is on and the zone is in the loaded list, one more hour is subtracted. Any other
        /// offset shape makes the parsing throw.
        /// </summary>
        DateTime? AddZoneOffsetTime(DateTime? now, string? timeZoneId, string offset)
        {
            string offsetFull = offset.Substring(3); // 获取 "+01:00" 或 "-01:30"
            double hourOffset = double.Parse(offsetFull.Substring(1, 2)); // 提取小时部分
            double minuteOffset = double.Parse(offsetFull.Substring(4, 2));  // 提取分钟部分

            // 合并分钟
            hourOffset += minuteOffset / 60d;

            // 检查是否为负
            if (offsetFull[0].ToString() == "-") hourOffset *= -1;
            now = now?.AddHours(hourOffset);

            if (_originalTimeZoneList.FirstOrDefault(r => r.TimeZoneID == timeZoneId) != null &&
                IsOpenSummerTime)
            {
                now = now?.AddHours(-1);
            }

            return now;
        }
 

        // ===== Abstract Member Implementation Start =====

        /// <summary>
        /// 获取控件标题
        /// </summary>
        public override string GetTitle()
        {
            return ResourceDictionaryManager.GetResource("Control_AboutScreen");
        }

        /// <summary>
        /// 读取当前配置
        /// </summary>
        /// <returns>是否读取成功</returns>
        public override async Task<bool> OnReadBack()
        {

            var bAry = await GetInfo(CurrentDevice);
            return bAry.All(x => x);
        }

        /// <summary>
        /// 应用新配置
        /// </summary>
        /// <returns>是否应用成功</returns>
        public override Task<bool> OnApply()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Same GB/MB rule as the capacity setters, used for each U-disk row; for example
        /// 2147483648 bytes gives "2.00 GB".
        /// </summary>
        private static string FormatCapacity(double bytes)
        {
            if (bytes >= GBToByteInt)
            {
                return string.Format("{0:0.00} GB", bytes / GBToByteInt);
            }

            return string.Format("{0:0.00} MB", bytes / MBToByteInt);
        }

        // ===== Abstract Member Implementation End =====

    }

}
