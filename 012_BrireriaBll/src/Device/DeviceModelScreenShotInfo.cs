/*
 * Holds the per-device screenshot view state: readiness flags and caches fed by WebSocket source
 * and play notifications, plus the shown image, its tooltip, its time and the capture progress.
 * SetScreenShotState marshals onto the UI dispatcher and bumps a revision counter. SetImage reads
 * that counter before it queues its own dispatcher work, so an image that lands after a newer
 * state change is dropped. The manual capture loop sets Processing, calls the batch screenshot
 * service, and repeats while a refresh request is pending. It then ends in Success, Failed or
 * None. Entering Failed starts a cancellable three-second timer that resets the state to None.
 */
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Brireria.Bll.Device
{
    public class DeviceModelScreenShotInfo : ViewModelBase
    {
        public bool IsInternalSource { get; set; } = true;
        public string LastSourceNameFromWebSocket { get; private set; } = string.Empty;
        private int? _cachedPlayEventPlayType;
        /// <summary>
        /// Null both before any message arrives and after an empty list;
        /// HasReceivedRegionPlayListFromWebSocket tells these two cases apart.
        /// </summary>
        private List<int> _cachedRegionPlayListFromWebSocket;
        private bool _hasReceivedRegionPlayListFromWebSocket;

        public DeviceModelScreenShotInfo()
        {
            NLogHelper.LogDebug(LogModuleType.Device, $"{Sn} Create DeviceModelScreenShotInfo {GetHashCode()}");
        }

        /// <summary>
        /// Cancels a pending Failed-state timer if the object is collected while one is still
        /// scheduled.
        /// </summary>
        ~DeviceModelScreenShotInfo()
        {
            StopMonitoringFailedState();
        }

        #region 截图前置条件状态
        /// <summary>
        /// Both flags are only ever set to true here and never reset, so once both are set the
        /// screenshot gate stays open.
        /// </summary>
        public bool IsSourceConditionReady { get; private set; }
        public bool IsPlayConditionReady { get; private set; }
        /// <summary>
        /// 是否所有截图前置条件均已满足，截图服务只应看到最终 gate 结果。
        /// </summary>
        public bool AreScreenshotConditionsReady => IsSourceConditionReady && IsPlayConditionReady;
        #endregion

        public string Sn { get; set; }

        #region 数据源 WS 缓存（播放来源判断数据）

        /// <summary>
        /// 截图服务是否已收到过后端 source 相关 WS 通知
        /// </summary>
        public bool HasReceivedSourceStateFromWebSocket { get; private set; }
        /// <summary>
        /// 最近一次收到末端推送的时间
        /// </summary>
        public DateTime? LastSourceStateWsAt { get; private set; }

        /// <summary>
        /// 最近一次播放模式变化的时间
        /// </summary>
        public DateTime? LastPlayEventWsAt { get; private set; }

        /// <summary>
        /// 最近一次收到整个区域播放列表的时间
        /// </summary>
        public DateTime? LastRegionPlayWsAt { get; private set; }

        /// <summary>
        /// WebSocket 上报的播放模式。不为空表示已收到，为空表示未收到。
        /// </summary>
        public int? CachedPlayEventPlayType
        {
            get => _cachedPlayEventPlayType;
            set
            {
                // The timestamp moves only when SetProperty reports a change, so repeated
                // identical play types keep the time of the first arrival.
                if (SetProperty(ref _cachedPlayEventPlayType, value))
                    LastPlayEventWsAt = DateTime.Now;
            }
        }

        /// <summary>
        /// WebSocket 上报的区域播放程序 ID 列表，null 表示未收到或为空列表。
        /// </summary>
        public IReadOnlyList<int> CachedRegionPlayListFromWebSocket => _cachedRegionPlayListFromWebSocket;

        /// <summary>
        /// 是否已收到区域播放程序列表 WebSocket 消息（区分“未收到”与“空列表”）。
        /// </summary>
        public bool HasReceivedRegionPlayListFromWebSocket
        {
            get => _hasReceivedRegionPlayListFromWebSocket;
            set => SetProperty(ref _hasReceivedRegionPlayListFromWebSocket, value);
        }

        /// <summary>
        /// 更新区域播放程序列表 WebSocket 缓存。
        /// </summary>
        public void UpdateRegionPlayListFromWebSocket(List<int> regionPlayList)
        {
            // The received flag and timestamp update even for a duplicate list, so every message
            // counts as an arrival.
            HasReceivedRegionPlayListFromWebSocket = true;
            LastRegionPlayWsAt = DateTime.Now;
            // A null or empty input becomes null, and a non-empty list is copied so that later
            // edits to the caller's list don't reach the cache. Example: [] after null gives no
            // notification; [1,2] after [1,2] gives none; [2,1] after [1,2] notifies, because
            // SequenceEqual is order-sensitive.
            var newList = regionPlayList == null || regionPlayList.Count == 0 ? null : new List<int>(regionPlayList);

            if (_cachedRegionPlayListFromWebSocket == null && newList == null) return;
            if (_cachedRegionPlayListFromWebSocket != null && newList != null
                && _cachedRegionPlayListFromWebSocket.SequenceEqual(newList)) return;

            _cachedRegionPlayListFromWebSocket = newList;
            RaisePropertyChanged(nameof(CachedRegionPlayListFromWebSocket));
        }

        /// <summary>
        /// 更新数据源 WS 缓存。
        /// </summary>
        public void UpdateSourceFromWebSocket(bool isInternalSource, string sourceName = "")
        {
            // Any source notification, internal or not, marks the source condition ready; the name
            // is stored as given and defaults to an empty string.
            IsInternalSource = isInternalSource;
            IsSourceConditionReady = true;
            HasReceivedSourceStateFromWebSocket = true;
            LastSourceStateWsAt = DateTime.Now;
            LastSourceNameFromWebSocket = sourceName;
        }

        /// <summary>
        /// 当数据源条件已满足可单独调用此方法（例如初始化时数据源已知且为内部源）
        /// 以便之后监听播放信息即可完成 WS 释放。
        /// </summary>
        public void MarkSourceConditionReady()
        {
            IsSourceConditionReady = true;
        }

        /// <summary>
        /// 当播放条件已满足可单独调用此方法
        /// 以便之后监听数据源变化即可完成 WS 释放。
        /// </summary>
        public void MarkPlayConditionReady()
        {
            IsPlayConditionReady = true;
        }
        #endregion

        public DeviceStatus DeviceStatus { get; set; }
        public DeviceModel DeviceModel { get; set; }
        private string _name;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        private BitmapImage _image;

        public BitmapImage Image
        {
            get => _image;
            set => SetProperty(ref _image, value);
        }
        private string _screenShotToolTip = string.Empty;

        public string ScreenShotToolTip
        {
            get => _screenShotToolTip;
            set => SetProperty(ref _screenShotToolTip, value);
        }
        private ScreenShotState _screenShotState = ScreenShotState.None;

        public ScreenShotState ScreenShotState
        {
            get => _screenShotState; set => SetProperty(ref _screenShotState, value);
        }

        private ScreenShotProcessState _screenShotProcessState = ScreenShotProcessState.None;

        public ScreenShotProcessState ScreenShotProcessState
        {
            get => _screenShotProcessState;
            set
            {
                // The old value is captured before SetProperty so that entering and leaving Failed
                // can be told apart; setting Failed while already Failed doesn't restart the
                // timer.
                var oldState = _screenShotProcessState;
                SetProperty(ref _screenShotProcessState, value);

                if (value == ScreenShotProcessState.Failed && oldState != ScreenShotProcessState.Failed)
                {
                    StartMonitoringFailedState();
                }
                else if (oldState == ScreenShotProcessState.Failed && value != ScreenShotProcessState.Failed)
                {
                    StopMonitoringFailedState();
                }
            }
        }

        private void StartMonitoringFailedState()
        {
            // Disposes any earlier timer first, so at most one delayed check is alive at a time.
            StopMonitoringFailedState();

            _failedStateCts = new CancellationTokenSource();
            var token = _failedStateCts.Token;

            // ContinueWith is given no continuation options, so it also runs when the delay is
            // cancelled; the token check prevents a reset in that case. The continuation runs on
            // the thread pool, not on the UI thread.
            _ = Task.Delay(3000, token).ContinueWith(t =>
            {
                if (token.IsCancellationRequested)
                    return;

                CheckScreenShotProcessState();
            }, TaskScheduler.Default);
        }

        private void CheckScreenShotProcessState()
        {
            // The state is checked once off the UI thread and again inside the dispatcher call,
            // because it may have left Failed in between.
            if (ScreenShotProcessState == ScreenShotProcessState.Failed)
            {
                UiDispatcherProvider.Invoke(() =>
                {
                    if (ScreenShotProcessState == ScreenShotProcessState.Failed)
                    {
                        OnFailedStateDurationExceeded();
                    }
                });
            }
        }

        private void StopMonitoringFailedState()
        {
            // Nulling the field lets Start, the setter and the finalizer call this repeatedly
            // without touching a disposed source.
            _failedStateCts?.Cancel();
            _failedStateCts?.Dispose();
            _failedStateCts = null;
        }

        private void OnFailedStateDurationExceeded()
        {
            NLogHelper.LogDebug(LogModuleType.Device, Sn + " ScreenShotProcessState has been in Failed state for 3 seconds");
            // This goes through the property setter, which sees the Failed-to-None transition and
            // disposes the timer source.
            ScreenShotProcessState = ScreenShotProcessState.None;
        }

        private DateTime? _screenShotTime;

        public DateTime? ScreenShotTime
        {
            get => _screenShotTime;
            set => SetProperty(ref _screenShotTime, value);
        }

        public void SetScreenShotState(ScreenShotState screenShotState, byte[] source = null, string outsideSourceName = "")
        {
            UiDispatcherProvider.Invoke(() => ApplyScreenShotState(screenShotState, source, outsideSourceName));
        }

        private void ApplyScreenShotState(ScreenShotState screenShotState, byte[] source, string outsideSourceName)
        {
            // Once DeviceModel reports Offline, every state except Offline is ignored; a null
            // DeviceModel blocks nothing.
            if (screenShotState != ScreenShotState.Offline && DeviceModel is { Status: DeviceStatus.Offline })
                return;

            // The revision is bumped first so that images SetImage queued earlier but hasn't
            // applied yet become stale.
            Interlocked.Increment(ref _imageRevision);
            ScreenShotState = screenShotState;
            // Most states map to localized resource strings; OutsideSource shows the
            // caller-supplied name, and None or any unlisted state clears the tooltip.
            ScreenShotToolTip = screenShotState switch
            {
                ScreenShotState.Offline => ResourceDictionaryManager.GetResource("ScreenShotText_Offline"),
                ScreenShotState.LogOut => ResourceDictionaryManager.GetResource("ScreenShotText_LogOut"),
                ScreenShotState.VersionLow => ResourceDictionaryManager.GetResource("ScreenShotText_VersionLow"),
                ScreenShotState.OutsideSource => outsideSourceName,
                ScreenShotState.NoProgramPlay => ResourceDictionaryManager.GetResource("ScreenShotText_NoProgramPlay"),
                ScreenShotState.BlackScreen => ResourceDictionaryManager.GetResource("BlackScreen"),
                ScreenShotState.None => string.Empty,
                _ => string.Empty
            };

            // Only screenshot-type states with data load an image. Otherwise the time is cleared
            // and the previous image stays, except for BlackScreen, which clears it.
            if (screenShotState.IsScreenShot() && source != null)
            {
                SetImage(source);
            }
            else
            {
                ScreenShotTime = null;
                if (screenShotState == ScreenShotState.BlackScreen)
                {
                    Image = null;
                }
            }
        }

        public void UpdateLanguage()
        {
            // Re-reads the resource text after a language switch; OutsideSource and other states
            // keep their current tooltip because it doesn't come from resources.
            ScreenShotToolTip = ScreenShotState switch
            {
                ScreenShotState.Offline => ResourceDictionaryManager.GetResource("ScreenShotText_Offline"),
                ScreenShotState.LogOut => ResourceDictionaryManager.GetResource("ScreenShotText_LogOut"),
                ScreenShotState.VersionLow => ResourceDictionaryManager.GetResource("ScreenShotText_VersionLow"),
                ScreenShotState.NoProgramPlay => ResourceDictionaryManager.GetResource("ScreenShotText_NoProgramPlay"),
                ScreenShotState.BlackScreen => ResourceDictionaryManager.GetResource("BlackScreen"),
                _ => ScreenShotToolTip
            };
        }

        /// <summary>
        /// Incremented on every applied state; SetImage compares it to detect images that arrive
        /// late.
        /// </summary>
        private long _imageRevision;
        /// <summary>
        /// Set to 1 when a refresh is requested during a capture; the capture loop reads and clears
        /// it atomically.
        /// </summary>
        private int _manualScreenShotRefreshRequested;
        private CancellationTokenSource? _failedStateCts;

        public bool RequestManualScreenShotRefresh()
        {
            // A refresh is accepted only while a capture is in progress; otherwise nothing is
            // recorded and the method returns false.
            if (ScreenShotProcessState != ScreenShotProcessState.Processing)
                return false;

            Interlocked.Exchange(ref _manualScreenShotRefreshRequested, 1);
            return true;
        }

        public void CancelManualScreenShotRefresh()
        {
            Interlocked.Exchange(ref _manualScreenShotRefreshRequested, 0);
        }

        public Task<bool> OnManualScreenShot()
        {
            // Captures through the shared BatchGetScreenShotService instance, passing this object
            // as the target.
            return CaptureManualScreenShotAsync(() => BatchGetScreenShotService.Instance.GetScreenShot(this));
        }

        private async Task<bool> CaptureManualScreenShotAsync(
            Func<Task<(bool isCanceled, bool isSuccess)>> capture)
        {
            ScreenShotProcessState = ScreenShotProcessState.Processing;

            while (true)
            {
                var captureResult = await capture();
                bool isCanceled = captureResult.isCanceled;
                bool isSuccess = captureResult.isSuccess;

                // Exchange reads and clears the flag in one step, so one request causes at most
                // one extra capture, and the discarded result is replaced by the next one. The
                // recapture happens only when the device is known to be Online and the state isn't
                // BlackScreen; otherwise the request is dropped and the result is reported below.
                if (Interlocked.Exchange(ref _manualScreenShotRefreshRequested, 0) != 0
                    && DeviceModel is { Status: DeviceStatus.Online }
                    && ScreenShotState != ScreenShotState.BlackScreen)
                {
                    continue;
                }

                NLogHelper.LogInfo(LogModuleType.Device, $"{Sn} OnManualScreenShot isCanceled:{isCanceled} isSuccess:{isSuccess}");
                // BlackScreen takes precedence over both cancel and success and ends as None with
                // false.
                if (ScreenShotState == ScreenShotState.BlackScreen)
                {
                    //黑屏
                    ScreenShotProcessState = ScreenShotProcessState.None;
                    return false;
                }
                else if (isCanceled)
                {
                    ScreenShotProcessState = ScreenShotProcessState.None;
                    return false;
                }
                else if (isSuccess)
                {
                    ScreenShotProcessState = ScreenShotProcessState.Success;
                    return true;
                }

                // A capture that was neither cancelled nor successful ends in Failed, which starts
                // the three-second reset timer through the setter.
                ScreenShotProcessState = ScreenShotProcessState.Failed;
                return false;
            }
        }

        public void SetImage(byte[] source)
        {
            // The revision is read on the calling thread before dispatch; if SetScreenShotState
            // runs before the queued work, this image is discarded.
            var revision = Interlocked.Read(ref _imageRevision);
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                // 已有更新的截图状态/图片到达时，丢弃此次晚到的图片
                if (revision != Interlocked.Read(ref _imageRevision) ||
                    !ScreenShotState.IsScreenShot())
                    return;

                ScreenShotTime = DateTime.Now;

                var bmp = new BitmapImage();
                using (var stream = new MemoryStream(source))
                {
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                    // disposed afterwards; Freeze makes the bitmap readable from other threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();
                    bmp.Freeze();
                    Image = bmp;
                    NLogHelper.LogInfo(LogModuleType.Device, $"{Sn} [Screenshot] SetImage state={ScreenShotState} time={ScreenShotTime:yyyy-MM-dd HH:mm:ss} bytes={source.Length}");
                }
            }, false);
        }
    }
}
