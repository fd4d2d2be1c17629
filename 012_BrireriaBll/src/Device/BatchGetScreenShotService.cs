/*
 * Drives screenshots of display devices. A singleton keeps, for each device serial number, the
 * Guid of the one screenshot chain currently allowed to run, and every step of a chain compares
 * its own Guid with that entry, so replacing or removing the entry is how a chain is stopped.
 * GetScreenShotInfos starts one chain per usable device that walks video source, screen power and
 * program play state through device callbacks, then chooses a black screen, an external-source
 * label, a one-off manual capture or the automatic loop. The automatic loop queues tasks that a
 * background loop drains, captures, applies on the UI dispatcher and re-queues after a fixed
 * delay. Manual captures take over the device entry and hand back to the automatic loop when they
 * finish still owning it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using brireria.Core.Device;
using brireria.Core.Device.Control.DisplayEcho;
using brireria.Core.Device.Control.DisplayEcho.Model;
using Brireria.Core.Device.Control.JTTraffic;
using brireria.Core.Device.Control.ScreenStatus;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Control.VideoSource.Model;
using brireria.Core.Device.Model;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.Core.Device.Program.Model;
using brireria.Core.Device.Model.Protocol;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLL.Program;
namespace Brireria.Bll.Device;

/// <summary>
/// Instances come only from the private constructor through Instance, so the queue, the Guid map
/// and the cancellation source are shared by every caller in the process.
/// </summary>
public sealed class BatchGetScreenShotService : IDisposable
{
    /// <summary>
    /// Lazy in its default mode creates the single instance once, even when first touched from
    /// several threads.
    /// </summary>
    private static readonly Lazy<BatchGetScreenShotService> _instance =
        new(() => new BatchGetScreenShotService());

    /// <summary>
    /// Unbounded producer/consumer queue: AddRequest adds and the loop in StartProcessingLoop
    /// takes; tasks whose Guid is no longer current are dropped when taken rather than removed
    /// here.
    /// </summary>
    private readonly BlockingCollection<GetScreenShotTask> _requestQueue = [];

    /// <summary>
    /// Maps device Sn to the Guid of the chain that owns that device, one Guid per Sn; a new chain
    /// removes the old entry first because TryAdd leaves an existing entry untouched.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _needRetryTasks = new();

    /// <summary>
    /// Cancelled only by Dispose; the loop, the retries and manual captures all check it, so after
    /// disposal no new work is queued or resumed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// True while no processing loop runs; the loop clears it when it starts and sets it again when
    /// it exits, and RestartProcessingLoop starts a loop only while it is true.
    /// </summary>
    private bool _isNeedStartNewTask = true;

    /// <summary>
    /// Bounds handed to ImageHelper.GetPicSize together with the device resolution when the request
    /// size is computed.
    /// </summary>
    public const int MAX_SCREENSHOT_WIDTH = 1920;
    public const int MAX_SCREENSHOT_HEIGHT = 1080;
    public const int SCREENSHOT_WIDTH = 800;
    public const int SCREENSHOT_HEIGHT = 600;
    public const string SCREENSHOT_SUFFIX = "jpg";
    /// <summary>
    /// Pause between a finished automatic capture for a device and queuing the next one, so each
    /// device's loop asks again no sooner than this after each result.
    /// </summary>
    public const int RETRY_DELAY_MS = 1000; // 重试延迟

    /// <summary>
    /// Makes Dispose idempotent: a second call returns before touching the already disposed token
    /// source and queue.
    /// </summary>
    private bool _disposed;

    private BatchGetScreenShotService()
    {
    }

    public static BatchGetScreenShotService Instance => _instance.Value;

    /// <summary>
    /// Builds the request from the device resolution and the 1920x1080 bounds; a non-positive width
    /// or height from the helper is replaced by the device's own, e.g. a helper result of (0, 540)
    /// on a 3840-wide device gives 3840 by 540, always with the jpg suffix.
    /// </summary>
    private ScreenShotRequestData GetScreenShotRequestData(DeviceModel deviceModel)
    {
        var (width, height) = ImageHelper.GetPicSize(deviceModel.Width, deviceModel.Height, MAX_SCREENSHOT_WIDTH,
            MAX_SCREENSHOT_HEIGHT);

        return new ScreenShotRequestData(width > 0 ? width : deviceModel.Width, height > 0 ? height : deviceModel.Height,
            SCREENSHOT_SUFFIX);
    }

    /// <summary>
    /// 手动获取屏幕截图
    /// </summary>
    public async Task<(bool isCanceled, bool isSuccess)> GetScreenShot(DeviceModelScreenShotInfo deviceModelScreenShotInfo)
    {
        // isCanceled is true when the chain lost its device entry, was cancelled, or its result
        // could not be applied because the entry changed; isSuccess is true only when a black
        // screen or the manual image was actually applied. A null device, a missing repository or
        // a null image leaves both false.
        var isCanceled = false;
        var isSuccess = false;
        Guid? manualGuid = null;
        var deviceModel = deviceModelScreenShotInfo.DeviceModel;
        try
        {
            // Without a device model nothing can be queried, so the tile shows VersionLow and the
            // method returns (false, false).
            if (deviceModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceService, "deviceModel is null");
                deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
                return (isCanceled,isSuccess);
            }
            
            LogInfo(deviceModel, "开始手动获取屏幕截图");
            var controlRepos = new DeviceControlRepositories(deviceModel);
            // Without a display echo repository there is no capture API, so the device is treated
            // like an unsupported version.
            if (controlRepos.DisplayEchoRepository == null)
            {
                LogFailure(deviceModel, "DisplayEchoRepository is null");
                deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
                return (isCanceled,isSuccess);
            }
            // Removing the entry before adding a fresh Guid ends any automatic or earlier manual
            // chain for this device, since each of their steps will then find a Guid that no
            // longer matches.
            RemoveGetScreenShotTask(deviceModelScreenShotInfo);
            var guid = Guid.NewGuid();
            // Kept outside the inner try so the finally block knows whether a manual task was
            // started at all.
            manualGuid = guid;
            _needRetryTasks.TryAdd(deviceModel.Sn, guid);
            var requestData = GetScreenShotRequestData(deviceModel);
            try
            {
                // Passing the Guid lets the capture give up with OperationCanceledException if
                // another caller takes over the device before it starts or, through the
                // IsTaskActive callback, while the power guard runs.
                var (bytes, isRetryNeeded) = await CaptureWithScreenPowerAsync(
                    deviceModel, controlRepos.DisplayEchoRepository, requestData, guid, _cts.Token);
                // Checked again after the await because Dispose, RestartProcessingLoop or another
                // manual request may have cleared or replaced the entry during the capture; then
                // nothing is shown and the call reports cancelled.
                if (!_cts.IsCancellationRequested
                    && _needRetryTasks.Any(x => x.Key == deviceModel.Sn && x.Value == guid))
                {
                    // The retry flag means the screen is to be shown black; ShowBlackScreen also
                    // removes the entry, so the finally block does not restart automatic capture.
                    if (isRetryNeeded)
                    {
                        isSuccess = ShowBlackScreen(deviceModelScreenShotInfo, guid);
                        isCanceled = !isSuccess;
                    }
                    else if (bytes != null)
                    {
                        LogInfo(deviceModel, $"手动GetScreenShot 成功 {this.GetHashCode()}");
                        // Applying fails when the entry no longer holds this Guid by the time the
                        // UI dispatcher runs, or the info has no Sn, and is then reported as
                        // cancelled.
                        isSuccess = TryApplyScreenShotState(deviceModelScreenShotInfo, guid,
                            ScreenShotState.ManualScreenShot, bytes);
                        isCanceled = !isSuccess;
                    }
                    else
                    {
                        // A null image without the retry flag leaves the state untouched and both
                        // flags false, though the finally block may still resume automatic
                        // capture.
                        NLogHelper.LogInfo(LogModuleType.DeviceService,
                            $"{deviceModel.Sn} 手动GetScreenShot 失败 {this.GetHashCode()}");
                    }
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceService,
                        $"{deviceModel.Sn} 手动GetScreenShot 任务已被取消 {this.GetHashCode()}");
                    isCanceled = true;
                }
            }
            catch (OperationCanceledException ex)
            {
                // Raised by the shared token or by CaptureWithScreenPowerAsync finding the task
                // replaced; the tile state is left as it was.
                NLogHelper.LogError(LogModuleType.DeviceService,
                    $"{deviceModel.Sn} 手动GetScreenShot 任务取消异常 {this.GetHashCode()}", ex);
                isCanceled = true;
            }
            catch (Exception e)
            {
                // Any other failure resets the tile to None if this task still owns the device.
                NLogHelper.LogError(LogModuleType.DeviceService,
                    $"{deviceModel.Sn} 手动GetScreenShot 异常 {this.GetHashCode()}", e);
                // 任务失败也恢复显示
                TryApplyScreenShotState(deviceModelScreenShotInfo, guid, ScreenShotState.None, null);
            }
        }
        finally
        {
            // Automatic capture resumes only when the service is not disposed, a manual task
            // really started, and its Guid is still the device's entry; if a second manual request
            // replaced the Guid meanwhile, that request decides instead.
            if (!_cts.IsCancellationRequested && deviceModel != null && manualGuid.HasValue)
            {
                var activeGuid = manualGuid.Value;
                var isStillActive =
                    _needRetryTasks.Any(x => x.Key == deviceModel.Sn && x.Value == activeGuid);
                if (isStillActive)
                    TryResumeAutoScreenShot(deviceModelScreenShotInfo);
            }
        }
        return (isCanceled,isSuccess);
    }

    /// <summary>
    /// Same three-part test as OnScreenShot: the capability config has a Screenshots section, its
    /// IsSupport flag is set, and automatic screenshots are enabled in the app config; a null
    /// device or config gives false.
    /// </summary>
    private static bool SupportsAutoScreenShot(DeviceModel deviceModel)
    {
        var screenshots = deviceModel?.SFConfig?.ConfigInfo.Screenshots;
        return screenshots != null && screenshots.IsSupport && CommonAppConfig.IsAutoScreenShot;
    }

    /// <summary>
    /// 不支持屏幕电源状态时直接截图，否则先确认屏幕电源状态再截图。
    /// </summary>
    private async Task<(byte[]? bytes, bool isRetryNeeded)> CaptureWithScreenPowerAsync(DeviceModel device,
        IDisplayEchoRepository repository, ScreenShotRequestData requestData, Guid guid, CancellationToken token)
    {
        // Evaluated afresh on each call, so a Guid replaced or removed after the capture started
        // is seen the next time the guard asks.
        bool IsTaskActive() => _needRetryTasks.TryGetValue(device.Sn, out var currentGuid) && currentGuid == guid;

        // Both checks run before any device call, so a cancelled or replaced task does no network
        // work.
        token.ThrowIfCancellationRequested();
        if (!IsTaskActive())
            throw new OperationCanceledException("截图任务已取消或被替换", token);

        // A null capability config also counts as no screen power support, giving a plain capture
        // whose retry flag is always false.
        if (device.SFConfig?.ConfigInfo.ScreenPower != true)
            return (await repository.GetScreenShotV2(requestData, token).ConfigureAwait(false), false);

        // Throws instead of capturing blind when the device claims screen power support but has no
        // repository for it; callers treat that as a failed capture.
        var screenStatus = new DeviceControlRepositories(device).ScreenStatusRepository
                           ?? throw new InvalidOperationException(device.Sn + " ScreenStatusRepository is null");
        return await ScreenShotPowerGuard.CaptureAsync(
            async cancellationToken =>
            {
                // Turns the callback-based GetScreenState into an awaitable task;
                // RunContinuationsAsynchronously keeps the awaiting code off the thread that runs
                // the device callback, and TrySetResult ignores any second callback.
                var completion = new TaskCompletionSource<ResultData<ScreenStatusData>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                screenStatus.GetScreenState(result => completion.TrySetResult(result));
                // Waits at most 5 seconds; no answer raises TimeoutException and a cancelled token
                // raises OperationCanceledException.
                var screenState = await completion.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                    .ConfigureAwait(false);
                // A missing or unsuccessful status is an error rather than a guess, so the guard
                // never decides on an unknown power state.
                if (screenState == null || !screenState.IsSuccess || screenState.Data == null)
                    throw new InvalidOperationException(device.Sn + " GetScreenState failed: " + screenState?.Message);
                return screenState.Data.Status;
            },
            cancellationToken => repository.GetScreenShotV2(requestData, cancellationToken),
            token,
            IsTaskActive).ConfigureAwait(false);
    }

    private bool ShowBlackScreen(DeviceModelScreenShotInfo info, Guid guid)
    {
        // Removes the entry only while it still holds this Guid, through the key-value overload of
        // TryRemove, and sets the black screen on the UI dispatcher; returns false when another
        // chain has taken over. Removing the entry also ends this chain, so no retry follows a
        // black screen.
        return UiDispatcherProvider.Invoke(() =>
        {
            //确认任务还是关联这个设备
            if (info.Sn != null && _needRetryTasks.TryRemove(
                    new KeyValuePair<string, Guid>(info.Sn!, guid)))
            {
                info.SetScreenShotState(ScreenShotState.BlackScreen, null);
                return true;
            }

            return false;
        });
    }

    private bool TryApplyScreenShotState(DeviceModelScreenShotInfo info, Guid guid, ScreenShotState state,
        byte[]? bytes = null)
    {
        // The Guid check and the state change run in the same dispatcher call; unlike
        // ShowBlackScreen the entry stays, so the chain can go on.
        return UiDispatcherProvider.Invoke(() =>
        {
            if (info.Sn == null || !_needRetryTasks.TryGetValue(info.Sn, out var currentGuid) || currentGuid != guid)
                return false;
            info.SetScreenShotState(state, bytes);
            return true;
        });
    }

    /// <summary>
    /// Skipped when automatic capture is unsupported or the screen is black, so a closed screen is
    /// not polled; AddGetScreenShotTask installs a new Guid and goes straight to OnScreenShot
    /// without reading source, power or play state again.
    /// </summary>
    private void TryResumeAutoScreenShot(DeviceModelScreenShotInfo deviceModelScreenShotInfo)
    {
        var device = deviceModelScreenShotInfo.DeviceModel;
        if (!SupportsAutoScreenShot(device)
            || deviceModelScreenShotInfo.ScreenShotState == ScreenShotState.BlackScreen)
        {
            return;
        }

        LogInfo(device, "手动截图结束，恢复自动截图任务");
        AddGetScreenShotTask(device, deviceModelScreenShotInfo);
    }

    public List<DeviceModelScreenShotInfo> GetScreenShotInfos(List<DeviceModel> deviceModels)
    {
        // Clearing every Guid first ends chains left from an earlier call before new ones start,
        // and makes sure the queue loop is running.
        RestartProcessingLoop();

        var ret = new List<DeviceModelScreenShotInfo>();

        // Each device gets its own info object in input order; the first matching case of offline,
        // logged out, unsupported or missing capability config sets its state, and only devices
        // passing all four start a chain.
        foreach (var device in deviceModels)
        {
            var deviceModelScreenShotInfo = new DeviceModelScreenShotInfo();
            ret.Add(deviceModelScreenShotInfo);

            deviceModelScreenShotInfo.Name = device.AliasName;
            deviceModelScreenShotInfo.Sn = device.Sn;
            deviceModelScreenShotInfo.DeviceStatus = device.Status;
            deviceModelScreenShotInfo.DeviceModel = device;

            if (device.Status == DeviceStatus.Offline)
            {
                LogFailure(device, "设备离线");
                deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.Offline, null);
            }
            else if (device.Status == DeviceStatus.LogOut)
            {
                LogFailure(device, "设备在线未登录");
                deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.LogOut, null);
            }
            else if (!device.IsSupport())
            {
                LogFailure(device, "不支持的设备");
                deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            }
            else if (device.SFConfig == null)
            {
                LogFailure(device, "能力集为空 device.SFConfig == null");
                deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            }
            else
            {
                var controlRepos = new DeviceControlRepositories(device);
                var guid = Guid.NewGuid();
                // Devices sharing an Sn share one entry: TryAdd keeps the first Guid, so a later
                // device with the same Sn stops at the first check in GetCurrentSource.
                _needRetryTasks.TryAdd(device.Sn, guid);
                GetCurrentSource(device, device.SFConfig, controlRepos, deviceModelScreenShotInfo, guid);
            }
        }

        return ret;
    }

    /// <summary>
    /// Restarts capture for one device under a new Guid, skipping the source, power and program
    /// checks; a null device is only logged.
    /// </summary>
    public void AddGetScreenShotTask(DeviceModel deviceModel, DeviceModelScreenShotInfo deviceModelScreenShotInfo)
    {
        if (deviceModel == null)
        {
            NLogHelper.LogError(LogModuleType.DeviceService, "AddGetScreenShotTask deviceModel is null");
            return;
        }

        var controlRepos = new DeviceControlRepositories(deviceModel);
        RemoveGetScreenShotTask(deviceModelScreenShotInfo);

        var guid = Guid.NewGuid();
        _needRetryTasks.TryAdd(deviceModel.Sn, guid);
        OnScreenShot(deviceModel, controlRepos, deviceModelScreenShotInfo, guid);
    }

    public void RemoveGetScreenShotTask(DeviceModelScreenShotInfo deviceModelScreenShotInfo)
    {
        // Removing the entry stops the device's chain: queued tasks are dropped when taken,
        // pending retries find no match and callbacks return. A null Sn changes nothing.
        if (deviceModelScreenShotInfo.Sn == null) return;
        _needRetryTasks.TryRemove(deviceModelScreenShotInfo.Sn, out _);
    }

    /// <summary>
    /// 为 WebSocket 消息回调设计：直接使用平台缓存中的节目状态决定截图方式，规避 HTTP 回读。
    /// </summary>
    public void RefreshScreenShotFromWebSocketCache(DeviceModel deviceModel, DeviceModelScreenShotInfo deviceModelScreenShotInfo)
    {
        // The Sn is the map key, so a model without one cannot start a chain.
        if (deviceModel == null || string.IsNullOrEmpty(deviceModel.Sn))
        {
            NLogHelper.LogError(LogModuleType.DeviceService, "RefreshScreenShotFromWebSocketCache deviceModel is null");
            return;
        }

        if (deviceModel.SFConfig == null)
        {
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            return;
        }

        // Devices whose last known source is external keep their OutsideSource state and get no
        // new chain.
        if (!deviceModelScreenShotInfo.IsInternalSource)
        {
            return;
        }

        var controlRepos = new DeviceControlRepositories(deviceModel);
        // Replacing the Guid ends any chain still in progress for this device before the cached
        // state chooses the next step.
        RemoveGetScreenShotTask(deviceModelScreenShotInfo);

        var guid = Guid.NewGuid();
        _needRetryTasks.TryAdd(deviceModel.Sn, guid);

        var playType = deviceModelScreenShotInfo.CachedPlayEventPlayType;
        // ModePlay 0/1/3 → 正常播放；4 → 暂停，走手动截图
        // 交通监控设备额外看局部更新快照
        var playbackFromProgramEvent = playType is 0 or 1 or 3;
        // A traffic monitoring device with a non-empty cached region play list counts as playing
        // even when the cached play type is not 0, 1 or 3.
        var playbackFromPartialUpdate = IsTrafficMonitoringDevice(deviceModel)
                                        && deviceModelScreenShotInfo.CachedRegionPlayListFromWebSocket?.Count > 0;
        if (playbackFromProgramEvent || playbackFromPartialUpdate)
        {
            LogInfo(deviceModel, "WS 缓存：节目或局部更新在播，获取屏幕截图");
            OnScreenShot(deviceModel, controlRepos, deviceModelScreenShotInfo, guid);
            return;
        }

        var pausedByFlag = playType == 4;
        if (pausedByFlag)
        {
            LogInfo(deviceModel, "WS 缓存：暂停，手动截图");
            // GetScreenShot removes the Guid added above and installs its own.
            GetScreenShot(deviceModelScreenShotInfo);
            return;
        }

        // A traffic device whose region play list was never read falls back to one read from the
        // device; EvaluatePlaybackWhenNoProgramPlaying sets the flag, so this fallback is not
        // repeated while the flag stays set.
        if (IsTrafficMonitoringDevice(deviceModel) && !deviceModelScreenShotInfo.HasReceivedRegionPlayListFromWebSocket)
        {
            LogInfo(deviceModel, "WS 缓存为空且尚未收到过局部更新快照，交通设备回退 GetFileNameList(PartialUpdate) 初始化局部判定");
            EvaluatePlaybackWhenNoProgramPlaying(deviceModel, controlRepos, deviceModelScreenShotInfo, guid);
            return;
        }

        // Every other case, e.g. no cached play type on a non-traffic device, still captures
        // automatically.
        LogInfo(deviceModel, "WS 缓存：无节目/局部播放，继续获取屏幕截图");
        OnScreenShot(deviceModel, controlRepos, deviceModelScreenShotInfo, guid);
    }

    /// <summary>
    /// 获取当前源，如果是内部源则获取屏幕状态，否则回显界面 
    /// </summary>
    private void GetCurrentSource(
        DeviceModel device,
        SupportedFunctionConfig supportedFunctionConfig,
        DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo,
        Guid guid)
    {
        // A replaced chain stops here before querying the device; the same Guid check repeats
        // after each device callback because answers can arrive after a replacement.
        if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
        {
            LogFailure(device, $"GetCurrentSource 任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
            return;
        }

        LogInfo(device, "开始获取当前源");
        if (controlRepos.VideoSourceRepository == null)
        {
            LogFailure(device, "VideoSourceRepository is null");
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            return;
        }

        // Devices reporting VideoVersion2 list all sources plus the current source number; the
        // others return a single HDMI config.
        if (supportedFunctionConfig.ConfigInfo.VideoSource.VideoVersion2)
        {
            LogInfo(device, "开始获取V2版本当前源");
            controlRepos.VideoSourceRepository.GetALLVideoSourceInfo(result =>
            {
                // Results are handled on the UI dispatcher, where the Guid is checked again before
                // the info object changes.
                UiDispatcherProvider.Invoke(() =>
                {
                    if (!_needRetryTasks.TryGetValue(device.Sn, out var currentGuid) || currentGuid != guid)
                    {
                        return;
                    }

                    if (result != null && result.IsSuccess)
                    {
                        var allVideoSourceInfo = result.Data;
                        if (allVideoSourceInfo != null)
                        {
                            // The current source is the entry whose SourceNum equals
                            // CurrentSource; if none matches, CheckVideoSourceV2 gets null and
                            // sets None.
                            var videoSource = allVideoSourceInfo.VideoSourceList.FirstOrDefault(x =>
                                x.SourceNum == allVideoSourceInfo.CurrentSource);
                            CheckVideoSourceV2(videoSource, device, supportedFunctionConfig, controlRepos,
                                deviceModelScreenShotInfo, guid);
                            return;
                        }
                    }

                    // A failed or empty result leaves the device at None with no further step and
                    // no retry.
                    LogFailure(device, "GetALLVideoSourceInfo " + result?.Message);
                    deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.None, null);
                });
            });
        }
        else
        {
            LogInfo(device, "开始获取V1版本当前源");
            controlRepos.VideoSourceRepository.GetHDMIConfig(result =>
            {
                UiDispatcherProvider.Invoke(() =>
                {
                    if (!_needRetryTasks.TryGetValue(device.Sn, out var currentGuid) || currentGuid != guid)
                    {
                        return;
                    }

                    if (result != null && result.IsSuccess)
                    {
                        var data = result.Data;

                        if (data != null)
                        {
                            CheckVideoSourceV1(data, device, supportedFunctionConfig, controlRepos,
                                deviceModelScreenShotInfo, guid);
                            return;
                        }
                    }

                    LogFailure(device, "GetHDMIConfig " + result?.Message);
                    deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.None, null);
                });
            });
        }
    }

    /// <summary>
    /// 获取当前源后一步，检查源是否是内部源，则获取屏幕状态，否则回显界面
    /// </summary>
    private void CheckVideoSourceV2(
        VideoSourceInfo? videoSource,
        DeviceModel device,
        SupportedFunctionConfig supportedFunctionConfig,
        DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo,
        Guid guid)
    {
        // Stops a chain replaced between the device callback and this call.
        if (!_needRetryTasks.TryGetValue(device.Sn, out var currentGuid) || currentGuid != guid)
        {
            return;
        }

        if (videoSource == null)
        {
            LogFailure(device, "videoSource == null");
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.None, null);
            return;
        }

        // Records the source kind and marks the source half of the conditions GetScreenState later
        // reads through AreScreenshotConditionsReady.
        deviceModelScreenShotInfo.IsInternalSource = videoSource.IsInternalSource;
        deviceModelScreenShotInfo.MarkSourceConditionReady();
        if (videoSource.IsInternalSource)
        {
            LogInfo(device, "内部源：获取屏幕状态");
            GetScreenState(device, supportedFunctionConfig, controlRepos, deviceModelScreenShotInfo, guid);
        }
        else
        {
            // An external source ends the chain without removing the entry: the tile shows
            // OutsideSource with the source name and nothing is queued.
            LogInfo(device, "外部源：回显界面");
            //需求要求显示外部截图后停止自动截图，暂时先用Outside_source表示不再自动截图
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.OutsideSource, null,
                videoSource.Name);
        }
    }

    /// <summary>
    /// 获取当前源后一步，检查源是否是内部源，则获取屏幕状态，否则回显界面
    /// videoSource==0 表示内部源。
    /// </summary>
    private void CheckVideoSourceV1(VideoSourceConfigData videoSource,
        DeviceModel device, SupportedFunctionConfig supportedFunctionConfig, DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        if (!_needRetryTasks.TryGetValue(device.Sn, out var currentGuid) || currentGuid != guid)
        {
            return;
        }

        if (videoSource == null)
        {
            LogFailure(device, "videoSource == null");
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.None, null);
            return;
        }

        // VideoSource 0 is the internal source; any other value is shown as external under the
        // fixed label HDMI 1.
        deviceModelScreenShotInfo.IsInternalSource = videoSource.VideoSource == 0;
        deviceModelScreenShotInfo.MarkSourceConditionReady();
        if (videoSource.VideoSource == 0)
        {
            LogInfo(device, "内部源：获取屏幕状态");
            GetScreenState(device, supportedFunctionConfig, controlRepos, deviceModelScreenShotInfo, guid);
        }
        else
        {
            LogInfo(device, "外部源：回显界面");
            //需求要求显示外部截图后停止自动截图，暂时先用Outside_source表示不再自动截图
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.OutsideSource, null,
                "HDMI 1");
        }
    }

    /// <summary>
    /// 若屏幕状态为CLOSE则显示黑屏，否则继续获取节目状态
    /// </summary>
    private void GetScreenState(
        DeviceModel device,
        SupportedFunctionConfig supportedFunctionConfig,
        DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo,
        Guid guid)
    {
        if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
        {
            LogFailure(device, $"GetScreenState 任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
            return;
        }

        LogInfo(device, "开始获取屏幕状态");
        // Without screen power support the power step is skipped and the chain goes straight to
        // program state.
        if (!supportedFunctionConfig.ConfigInfo.ScreenPower)
        {
            LogInfo(device, "不支持获取屏幕状态：获取节目状态");
            GetProgramState(device, controlRepos, deviceModelScreenShotInfo, guid);
            return;
        }

        if (controlRepos.ScreenStatusRepository == null)
        {
            LogFailure(device, "ScreenStatusRepository is null");
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            return;
        }

        // Only the exact strings OPEN and CLOSE are acted on; any other status, or a failed or
        // empty result, sets None and ends the chain.
        controlRepos.ScreenStatusRepository.GetScreenState(result =>
        {
            if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid) )
            {
                LogFailure(device, $"GetScreenState 回调任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
                return;
            }

            if (result != null && result.IsSuccess && result.Data != null)
            {
                if (result.Data.Status == "OPEN")
                {
                    // 源与节目状态条件均已就绪：绕开后续 HTTP 回读直接截图
                    if (deviceModelScreenShotInfo.AreScreenshotConditionsReady)
                    {
                        // Uses the cached play type and region play list as
                        // RefreshScreenShotFromWebSocketCache does: 0, 1 or 3, or a cached region
                        // list on a traffic device, captures automatically; 4 triggers one manual
                        // capture; anything else also captures automatically.
                        var playType = deviceModelScreenShotInfo.CachedPlayEventPlayType;
                        var pausedByFlag = playType == 4;
                        var playbackFromProgramEvent = playType is 0 or 1 or 3;
                        var playbackFromPartialUpdate = IsTrafficMonitoringDevice(device)
                                                        && deviceModelScreenShotInfo.CachedRegionPlayListFromWebSocket?.Count > 0;
                        if (playbackFromProgramEvent || playbackFromPartialUpdate)
                        {
                            LogInfo(device, "双条件就绪：跳过节目状态回读，直接获取屏幕截图");
                            OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
                        }
                        else if (pausedByFlag)
                        {
                            LogInfo(device, "双条件就绪：暂停状态仅触发手动截图");
                            GetScreenShot(deviceModelScreenShotInfo);
                        }
                        else
                        {
                            LogInfo(device, "双条件就绪：无节目播放，继续获取屏幕截图");
                            OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
                        }
                    }
                    else
                    {
                        // Until both conditions are marked ready, the program state is read from
                        // the device.
                        LogInfo(device, "屏幕状态为正常显示：获取节目状态");
                        GetProgramState(device, controlRepos, deviceModelScreenShotInfo, guid);
                    }
                }
                else if (result.Data.Status == "CLOSE")
                {
                    LogInfo(device, "屏幕电源状态为黑屏：停止截图并显示黑屏");
                    // ShowBlackScreen also removes the entry, so the chain stops without a
                    // capture.
                    ShowBlackScreen(deviceModelScreenShotInfo, guid);
                }
                else
                {
                    LogFailure(device, "GetScreenState 未知屏幕电源状态: " + result.Data.Status);
                    deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.None, null);
                }

                return;
            }

            LogFailure(device, "GetScreenState " + result?.Message);
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.None, null);
        });
    }

    /// <summary>
    /// Reads whether a program is playing and routes to automatic capture, one manual capture, or
    /// the no-program check.
    /// </summary>
    private void GetProgramState(DeviceModel device, DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
        {
            LogFailure(device, $"GetProgramState 任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
            return;
        }

        LogInfo(device, "开始获取节目状态");
        if (controlRepos.DeviceProgramRepository == null)
        {
            LogFailure(device, "DeviceProgramRepository is null");
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            return;
        }

        // 设备支持 Playing 时走 GetPlayState，以支持「暂停中」识别
        if (device.SFConfig?.ConfigInfo?.PlayManager?.Playing == true)
        {
            LogInfo(device, "设备支持 Playing，使用 GetPlayState 接口");
            // The continuation runs whether GetPlayState faults or not; a fault or an unsuccessful
            // result goes to the no-program check without marking the play condition ready.
            controlRepos.DeviceProgramRepository.GetPlayState().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    LogFailure(device, "GetPlayState 异常: " + t.Exception?.GetBaseException().Message);
                    EvaluatePlaybackWhenNoProgramPlaying(device, controlRepos, deviceModelScreenShotInfo, guid);
                    return;
                }
                var r = t.Result;
                if (r is not { IsSuccess: true })
                {
                    LogFailure(device, "GetPlayState 失败: " + r?.Message);
                    EvaluatePlaybackWhenNoProgramPlaying(device, controlRepos, deviceModelScreenShotInfo, guid);
                    return;
                }
                var d = r.Data;
                // statusCode 1 means playing and 2 paused; any other code or null data counts as
                // nothing playing.
                if (d is { statusCode: 1 })
                {
                    deviceModelScreenShotInfo.MarkPlayConditionReady();
                    LogInfo(device, "有节目正在播放，获取屏幕截图");
                    OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
                }
                else if (d is { statusCode: 2 })
                {
                    deviceModelScreenShotInfo.MarkPlayConditionReady();
                    LogFailure(device, "没有节目正在播放，有节目暂停中，手动截图");
                    GetScreenShot(deviceModelScreenShotInfo);
                }
                else
                {
                    deviceModelScreenShotInfo.MarkPlayConditionReady();
                    LogFailure(device, "没有节目播放");
                    EvaluatePlaybackWhenNoProgramPlaying(device, controlRepos, deviceModelScreenShotInfo, guid);
                }
            });
            return;
        }
        // Without Playing support the program list is read instead, and a playing entry wins over
        // a paused one: codes [2, 1] give automatic capture, [2, 3] one manual capture.
        NormalSingleton<DeviceProgramManager>.Instance.GetDeviceProgramList(result =>
        {
            if (result != null && result.IsSuccess && result.Data != null)
            {
                var programInfos = result.Data.programInfos ?? [];

                if (programInfos.Any(x => x.statusCode == 1))
                {
                    deviceModelScreenShotInfo.MarkPlayConditionReady();
                    LogInfo(device, "有节目正在播放，获取屏幕截图");
                    OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
                }
                else if (programInfos.Any(x => x.statusCode == 2))
                {
                    deviceModelScreenShotInfo.MarkPlayConditionReady();
                    LogFailure(device, "没有节目正在播放，有节目暂停中，手动截图");
                    GetScreenShot(deviceModelScreenShotInfo);
                }
                else
                {
                    deviceModelScreenShotInfo.MarkPlayConditionReady();
                    EvaluatePlaybackWhenNoProgramPlaying(device, controlRepos, deviceModelScreenShotInfo, guid);
                }
            }
            else
            {
                // In this branch a failed read still marks the play condition ready before the
                // no-program check.
                deviceModelScreenShotInfo.MarkPlayConditionReady();
                LogFailure(device, "GetDeviceProgramList " + result?.Message);
                EvaluatePlaybackWhenNoProgramPlaying(device, controlRepos, deviceModelScreenShotInfo, guid);
            }
        }, device);
    }

    /// <summary>
    /// True only when the device has a capability config whose Traffic section sets
    /// Monitoring_Control; a missing Traffic section counts as false.
    /// </summary>
    private static bool IsTrafficMonitoringDevice(DeviceModel device)
    {
        var supported = device.SFConfig;
        return supported != null && supported.ConfigInfo.Traffic?.Monitoring_Control == true;
    }

    /// <summary>
    /// Reached when nothing plays or the play state is unknown; every path past the Guid check ends
    /// in OnScreenShot, and the partial-update read on traffic devices only changes which log line
    /// is written.
    /// </summary>
    private void EvaluatePlaybackWhenNoProgramPlaying(DeviceModel device, DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        // 记录已对局部更新快照求过值
        deviceModelScreenShotInfo.HasReceivedRegionPlayListFromWebSocket = true;

        if (!IsTrafficMonitoringDevice(device))
        {
            LogInfo(device, "没有节目播放，继续获取屏幕截图");
            OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
            return;
        }

        // A traffic device without a JT repository cannot be asked, so it captures directly.
        IJTRepository? jtRepository = controlRepos.JTRepository;
        if (jtRepository == null)
        {
            LogFailure(device, "JTRepository is null，无法回读局部更新，继续获取屏幕截图");
            OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
            return;
        }

        jtRepository.GetFileNameList(JtFileType.PartialUpdate, jtResult =>
        {
            // The device answers asynchronously, so a chain replaced meanwhile stops here.
            if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
            {
                LogFailure(device, $"EvaluatePlaybackWhenNoProgramPlaying 任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
                return;
            }

            // Partial updates count as present only when the outer result and the inner data both
            // succeed and at least one file name comes back.
            if (jtResult is { IsSuccess: true } && jtResult.Data is { IsSuccess: true, FileNames.Length: > 0 })
            {
                LogInfo(device, "交通设备：无节目但 GetFileNameList(PartialUpdate) 有局部条目，获取屏幕截图");
                OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
                return;
            }

            LogInfo(device, "没有节目播放，继续获取屏幕截图");
            OnScreenShot(device, controlRepos, deviceModelScreenShotInfo, guid);
        });
    }

    /// <summary>
    /// Last gate of the chain: checks the Guid again, falls back to one manual capture when
    /// automatic capture is unsupported or disabled, and otherwise queues the first automatic
    /// request.
    /// </summary>
    private void OnScreenShot(DeviceModel device, DeviceControlRepositories controlRepos,
        DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
        {
            LogFailure(device, $"GetProgramState 任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
            return;
        }

        var supportedFunction = device.SFConfig;
        if (supportedFunction?.ConfigInfo.Screenshots == null || !supportedFunction.ConfigInfo.Screenshots.IsSupport ||
            !CommonAppConfig.IsAutoScreenShot)
        {
            LogInfo(device, "不支持自动获取屏幕截图，手动获取一次");
            GetScreenShot(deviceModelScreenShotInfo);
            return;
        }

        LogInfo(device, "开始自动获取屏幕截图");

        if (controlRepos.DisplayEchoRepository == null)
        {
            LogFailure(device, "DisplayEchoRepository is null");
            deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.VersionLow, null);
            return;
        }

        var requestData = GetScreenShotRequestData(device);

        AddRequest(controlRepos.DisplayEchoRepository, requestData, device, deviceModelScreenShotInfo, guid);
    }


    private void AddRequest(IDisplayEchoRepository repository, ScreenShotRequestData requestData,
        DeviceModel device, DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        // Bundles everything needed to repeat the capture; the callback closes over the same
        // repository, request and Guid, so ProcessResult can queue identical work again.
        var task = new GetScreenShotTask(repository, requestData,
            device,
            deviceModelScreenShotInfo,
            result => { ProcessResult(result, device, repository, requestData, deviceModelScreenShotInfo, guid); },
            guid);

        // The queue has no bound, so TryAdd does not reject for capacity.
        if (_requestQueue.TryAdd(task))
        {
            LogInfo(device,
                $"Screenshot queued Success guid={guid} state={deviceModelScreenShotInfo.ScreenShotState}");
        }
        else
        {
            LogFailure(device, "Screenshot queued Failed");
        }
    }



    /// <summary>
    /// A replaced Guid ends the chain; an image is applied through TryApplyScreenShotState, and
    /// both an applied image and a null result schedule the next attempt. If applying fails because
    /// the Guid changed in between, no retry is scheduled.
    /// </summary>
    private void ProcessResult(byte[]? result, DeviceModel device, IDisplayEchoRepository repository,
        ScreenShotRequestData requestData, DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        try
        {
            if (!_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
            {
                LogFailure(device, $"Screenshot Get 任务已取消 {deviceModelScreenShotInfo.GetHashCode()}");
                return;
            }

            if (result != null)
            {
                //主界面显示
                if (!TryApplyScreenShotState(deviceModelScreenShotInfo, guid, ScreenShotState.ScreenShot, result))
                {
                    return;
                }
                LogInfo(device,
                    $"Screenshot Get Success guid={guid} bytes={result.Length} state={deviceModelScreenShotInfo.ScreenShotState} {deviceModelScreenShotInfo.GetHashCode()}");
            }
            else
            {
                LogFailure(device, $"Screenshot Get Failed guid={guid}");
            }

            HandleRetry(device, repository, requestData, deviceModelScreenShotInfo, guid);
        }
        catch (Exception ex)
        {
            // An exception here ends this device's loop, since HandleRetry is not reached.
            LogError("Screenshot Get Exception", ex);
        }
    }

    private void HandleRetry(DeviceModel device, IDisplayEchoRepository repository,
        ScreenShotRequestData requestData, DeviceModelScreenShotInfo deviceModelScreenShotInfo, Guid guid)
    {
        // Waits RETRY_DELAY_MS, then queues again only if the service is not disposed and the Guid
        // still owns the device; the continuation also runs when Dispose cancels the delay, and
        // then only logs.
        Task.Delay(RETRY_DELAY_MS, _cts.Token).ContinueWith(_ =>
        {
            if (!_cts.IsCancellationRequested)
            {
                if (_needRetryTasks.Any(x => x.Key == device.Sn && x.Value == guid))
                {
                    AddRequest(repository, requestData, device,
                        deviceModelScreenShotInfo, guid);
                    return;
                }
            }

            LogInfo(device, "Screenshot retry cancelled");
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Starts one consumer on the thread pool; Take blocks until a task arrives or the token is
    /// cancelled, which is the normal way out.
    /// </summary>
    private void StartProcessingLoop()
    {
        Task.Run(() =>
        {
            _isNeedStartNewTask = false;
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var task = _requestQueue.Take(_cts.Token);
                    // Not awaited, so several captures can be in flight while the loop keeps
                    // taking; ProcessTaskAsync catches its own exceptions.
                    _ = ProcessTaskAsync(task);
                }
                catch (OperationCanceledException ocex)
                {
                    LogError("正常退出 ocex: ", ocex);
                    break;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and the loop goes on to the next task.
                    LogError("Processing error: ", ex);
                }
            }

            // Lets RestartProcessingLoop start a new loop once this one has ended.
            _isNeedStartNewTask = true;
        }, _cts.Token);
    }

    public void RestartProcessingLoop()
    {
        NLogHelper.LogInfo(LogModuleType.DeviceService, "RestartProcessingLoop start");
        // Clearing the map stops every device's chain, so callers must start new chains
        // afterwards, as GetScreenShotInfos does.
        _needRetryTasks.Clear();
        if (_isNeedStartNewTask)
        {
            StartProcessingLoop();
        }

        NLogHelper.LogInfo(LogModuleType.DeviceService, "RestartProcessingLoop end");
    }

    private async Task ProcessTaskAsync(GetScreenShotTask task)
    {
        try
        {
            // Checked before and after the await, so tasks queued before a replacement or removal
            // are dropped.
            if (!_needRetryTasks.Any(x => x.Key == task.Device.Sn && x.Value == task.Guid))
            {
                return;
            }

            var (bytes, isRetryNeeded) = await CaptureWithScreenPowerAsync(
                task.Device, task.Repository, task.RequestData, task.Guid, _cts.Token)
                .ConfigureAwait(false);

            if (!_needRetryTasks.Any(x => x.Key == task.Device.Sn && x.Value == task.Guid))
            {
                return;
            }

            // The retry flag means black screen; ShowBlackScreen removes the entry and the
            // callback is skipped, so this device's loop stops.
            if (isRetryNeeded)
            {
                // 需要黑屏时显示黑屏
                ShowBlackScreen(task.ScreenShotInfo, task.Guid);
            }
            else
            {
                // Hands the bytes, possibly null, to ProcessResult, which applies them and
                // schedules the next attempt.
                task.Callback(bytes);
            }
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation, from Dispose or a replaced Guid, ends this device's loop without a
            // callback.
            LogInfo(task.Device, "Screenshot cancelled: " + ex.Message);
        }
        catch (Exception ex)
        {
            LogError("Screenshot failed: ", ex);
            // Other failures become a null result, so ProcessResult can still schedule a retry
            // while the Guid is current.
            task.Callback(null);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Cancelling first stops the loop's Take and pending delays before the token source and
        // queue are disposed.
        _cts.Cancel();
        _cts.Dispose();
        _requestQueue.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private static void LogInfo(DeviceModel device, string message)
    {
        // Writes at Debug level with the Sn prefix; LogFailure below writes at Info level.
        NLogHelper.LogDebug(LogModuleType.DeviceService, device.Sn + "：" + message);
    }

    private static void LogFailure(DeviceModel device, string message)
    {
        NLogHelper.LogInfo(LogModuleType.DeviceService, device.Sn + "：" + message);
    }

    private static void LogError(string message, Exception exception)
    {
        NLogHelper.LogError(LogModuleType.DeviceService, message, exception);
    }

    /// <summary>
    /// Immutable record of one queued capture; its Guid ties it to the chain that queued it, so
    /// copies from a replaced chain are recognized when taken.
    /// </summary>
    private readonly struct GetScreenShotTask
    {
        public GetScreenShotTask(IDisplayEchoRepository repository, ScreenShotRequestData requestData,
            DeviceModel device, DeviceModelScreenShotInfo screenShotInfo, Action<byte[]?> callback, Guid guid)
        {
            Repository = repository;
            RequestData = requestData;
            Device = device;
            ScreenShotInfo = screenShotInfo;
            Callback = callback;
            Guid = guid;
        }

        public IDisplayEchoRepository Repository { get; }

        public ScreenShotRequestData RequestData { get; }

        public DeviceModel Device { get; }

        public DeviceModelScreenShotInfo ScreenShotInfo { get; }

        public Action<byte[]?> Callback { get; }

        public Guid Guid { get; }
    }
}
