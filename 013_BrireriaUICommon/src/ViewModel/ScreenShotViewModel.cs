/*
 * Drives a paged grid of device screenshot tiles and a full-screen viewer for one tile. Subclasses
 * fill _deviceModels, call Clear and then UpdatePageInfo to split it into pages of nine, and
 * OnGetScreenShot asks BatchGetScreenShotService for the current page's tiles, replaces
 * ScreenShots and registers per-serial-number WebSocket topic handlers tagged with this instance's
 * GUID. While loaded, MessageCenter messages (device status, source switch, screen open/close
 * readback) and WebSocket events (play state, region programs, source switch ack) decide for each
 * tile whether to queue, drop or take a capture through the batch service. OnLoaded creates the
 * MessageCenter subscriptions and OnUnLoad disposes them, unregisters the tile handlers, closes
 * the viewer and clears tile state. The viewer window binds to this view model and shows either
 * live tiles or a frozen copy of one image.
 */
using BLL.Program;
using Config;
using Config.Models;
using Microsoft.Practices.Composite;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Core.Device.WebSocketChannel.Model.ScreenSource;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.UI.Common.ViewModel;
using System.Windows.Media.Imaging;
using Brireria.Base.Network.WebSocket;

namespace Brireria.UI.Common.ViewModel
{
    public abstract class ScreenShotViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Set by OnLoaded; OnGetScreenShot registers and unregisters the per-device WebSocket
        /// handlers only once this is true.
        /// </summary>
        protected bool IsOnLoaded;

        // 订阅消息
        private IMessageSubscription _deviceStatusChangedSubscription;
        private IMessageSubscription _screenSourceSwitchSubscription;
        /// <summary>
        /// Also works as a flag: OnScreenStateReadback ignores every message while this is null,
        /// which is the case before OnLoaded and after OnUnLoad.
        /// </summary>
        private IMessageSubscription _screenStateReadbackSubscription;

        private readonly bool _isSingle;
        private DeviceModelScreenShotInfo _screenShot;
        private bool _isNeedFlipPages;
        /// <summary>
        /// Page size used by UpdatePageInfo. For example, 20 devices give pages of 9, 9 and 2.
        /// </summary>
        private const int MaxScreenShotCount = 9;
        /// <summary>
        /// Zero-based index into _screenShotPages. UpdatePageInfo resets it to 0 and the page
        /// commands move it by one.
        /// </summary>
        private int _currentScreenShotPageIndex;
        private bool _isShowPrePage;
        private bool _isShowNextPage;
        /// <summary>
        /// The single open viewer window, or null when none is open; OpenScreenShotWindow closes
        /// any existing one before creating another.
        /// </summary>
        private ScreenShotWindows _screenShotWindows;
        private ScreenShotFullScreenMode _fullScreenMode;
        /// <summary>
        /// Both tile commands are built once in the constructor, unlike the page commands, which
        /// are rebuilt on every read.
        /// </summary>
        private readonly DelegateCommand<DeviceModelScreenShotInfo> _openMonitoringCommand;
        private readonly DelegateCommand<DeviceModelScreenShotInfo> _manualScreenShotCommand;
        /// <summary>
        /// Copy of a tile image taken when the viewer opens in FrameCapture mode, so later updates
        /// to the tile's Image do not change what the viewer shows.
        /// </summary>
        private BitmapSource _frozenFrameImage;
        private DateTime? _frozenScreenShotTime;
        /// <summary>
        /// Tag passed to RegisterTopicHandler and UnregisterTopicHandler, so this instance removes
        /// only the handlers it added for a serial number.
        /// </summary>
        private readonly string _currentGuid = Guid.NewGuid().ToString();
        /// <summary>
        /// Language last applied to the tiles. OnLoaded compares it with the current language to
        /// catch changes made while the handler was detached.
        /// </summary>
        private LanguageType _languageType = CommonAppConfig.AppCurrentLanguage;
        /// <summary>
        /// Highest readback sequence seen per serial number, with ordinal keys. A readback whose
        /// sequence is not greater is dropped: after 5 is stored, 4 and 5 are ignored and 6 is
        /// applied.
        /// </summary>
        private readonly Dictionary<string, long> _screenStateReadSequences = new Dictionary<string, long>(StringComparer.Ordinal);

        // 截图集
        private ObservableCollection<DeviceModelScreenShotInfo> _screenShots = new ObservableCollection<DeviceModelScreenShotInfo>();

        // 设备集
        protected readonly List<DeviceModel> _deviceModels = new List<DeviceModel>();

        // 截图翻页集
        private readonly List<List<DeviceModel>> _screenShotPages = new List<List<DeviceModel>>();

        /// <summary>
        /// Stores isSingle and builds the two tile commands. Both always report executable, so the
        /// actual checks happen inside OpenScreenShotWindow (CanOpenMonitoring) and
        /// ManualScreenShotAndOpenFrameAsync.
        /// </summary>
        protected ScreenShotViewModel(bool isSingle)
            : base(false)
        {
            _isSingle = isSingle;
            _openMonitoringCommand = new DelegateCommand<DeviceModelScreenShotInfo>(info =>
            {
                OpenScreenShotWindow(info, ScreenShotFullScreenMode.Monitoring);
            }, _ => true);
            _manualScreenShotCommand = new DelegateCommand<DeviceModelScreenShotInfo>(info =>
            {
                // The returned task is discarded so the command returns at once. The viewer opens
                // later, when the capture completes.
                _ = ManualScreenShotAndOpenFrameAsync(info);
            }, _ => true);
        }

        /// <summary>
        /// Applies a SCREEN_STATE_READBACK message to the matching tile. It filters out unloaded,
        /// offline, external-source and stale messages, records the sequence, and then either stops
        /// capture (CLOSE) or resumes it (OPEN).
        /// </summary>
        private void OnScreenStateReadback(object sender, MessageEventArgs e)
        {
            // A null subscription means the view is unloaded. Payloads of any other type are
            // ignored.
            if (_screenStateReadbackSubscription == null || e.Data is not ScreenStateReadback readback)
            {
                return;
            }

            var deviceScreenShotInfo = ScreenShots.FirstOrDefault(item => string.Equals(item.Sn, readback.Sn, StringComparison.Ordinal));
            // A missing tile or a tile with no DeviceModel makes the lifted comparison true, so it
            // returns here as well. Only online tiles showing the internal source react.
            if (deviceScreenShotInfo?.DeviceModel?.Status != DeviceStatus.IN_THE_LINE || !deviceScreenShotInfo.IsInternalSource)
            {
                return;
            }

            if (_screenStateReadSequences.TryGetValue(readback.Sn, out var lastSequence) && readback.Sequence <= lastSequence)
            {
                return;
            }

            // The sequence is stored before the state is acted on, so a repeat of the same
            // readback is ignored even if the handling below returns early.
            _screenStateReadSequences[readback.Sn] = readback.Sequence;

            // CLOSE drops any queued capture and marks the tile Closed. CanOpenMonitoring still
            // allows opening a viewer for a Closed tile without an image.
            if (readback.State == "CLOSE")
            {
                BatchGetScreenShotService.Instance.RemoveGetScreenShotTask(deviceScreenShotInfo);
                deviceScreenShotInfo.SetScreenShotState(ScreenShotState.Closed);
                return;
            }

            if (readback.State == "OPEN")
            {
                // OPEN restores only a Closed tile to Opened; every other state is left as it is.
                if (deviceScreenShotInfo.ScreenShotState == ScreenShotState.Closed)
                {
                    deviceScreenShotInfo.SetScreenShotState(ScreenShotState.Opened);
                }

                // When RequestManualScreenShotRefresh returns true, the queued batch task is
                // removed instead of added; otherwise the device is queued for capture.
                if (deviceScreenShotInfo.RequestManualScreenShotRefresh())
                {
                    BatchGetScreenShotService.Instance.RemoveGetScreenShotTask(deviceScreenShotInfo);
                    return;
                }

                BatchGetScreenShotService.Instance.AddGetScreenShotTask(deviceScreenShotInfo.DeviceModel, deviceScreenShotInfo);
            }
        }

        /// <summary>
        /// Before the selection changes, clears the program-list cache for every non-empty serial
        /// number of the current devices, then unregisters this instance's topic handlers for all
        /// of them.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            foreach (var sn in _deviceModels.Select(x => x.Sn).Where(sn => !string.IsNullOrEmpty(sn)))
            {
                NormalSingleton<DeviceProgramManager>.Instance.ClearDeviceProgramListCacheBySn(sn);
            }

            UnSubscribes(_deviceModels.Select(x => x.Sn).ToList());
        }

        public override void OnLoaded()
        {
            // The flag is set before base.OnLoaded runs, so any screenshot load started from there
            // already registers handlers.
            IsOnLoaded = true;
            base.OnLoaded();
            CommonAppConfig.AppLanguageChanged += LangChanged;

            // Existing subscriptions are disposed first, so calling OnLoaded again does not leave
            // two live subscriptions for the same message.
            _deviceStatusChangedSubscription?.Dispose();
            _screenSourceSwitchSubscription?.Dispose();
            _screenStateReadbackSubscription?.Dispose();

            // All three handlers are delivered at DataBind dispatcher priority.
            _deviceStatusChangedSubscription = MessageCenter.Instance.Subscribe("DeviceStatusChanged", new EventHandler<MessageEventArgs>(DeviceModelChanged), false, DispatcherPriority.DataBind, MessageDispatchMode.Default);
            _screenSourceSwitchSubscription = MessageCenter.Instance.Subscribe("DEVICE_SCREEN_SOURCE_SWITCHED", new EventHandler<MessageEventArgs>(OnScreenSourceSwitchMessageCenter), false, DispatcherPriority.DataBind, MessageDispatchMode.Default);
            _screenStateReadbackSubscription = MessageCenter.Instance.Subscribe("SCREEN_STATE_READBACK", new EventHandler<MessageEventArgs>(OnScreenStateReadback), false, DispatcherPriority.DataBind, MessageDispatchMode.Default);

            // The language handler is detached while unloaded, so a change made in that time is
            // applied here.
            if (_languageType != CommonAppConfig.AppCurrentLanguage)
            {
                LangChanged(this, CommonAppConfig.AppCurrentLanguage);
            }
        }

        /// <summary>
        /// Tears down in order: restart the batch processing loop, unregister the tile handlers,
        /// dispose the message subscriptions and set them to null (the null is what
        /// OnScreenStateReadback checks), detach the language handler, close the viewer, and clear
        /// tile state.
        /// </summary>
        public override void OnUnLoad()
        {
            base.OnUnLoad();
            NLogHelper.LogInfo(LogModuleType.Screenshot, $"{GetHashCode()} OnUnLoad");
            BatchGetScreenShotService.Instance.RestartProcessingLoop();

            UnSubscribes(ScreenShots.Select(x => x.Sn).ToList());

            _deviceStatusChangedSubscription?.Dispose();
            _deviceStatusChangedSubscription = null;
            _screenSourceSwitchSubscription?.Dispose();
            _screenSourceSwitchSubscription = null;
            _screenStateReadbackSubscription?.Dispose();
            _screenStateReadbackSubscription = null;

            CommonAppConfig.AppLanguageChanged -= LangChanged;
            CloseScreenShotWindow();
            ClearScreenShotState();
        }

        public bool IsSingle => _isSingle;

        public DeviceModelScreenShotInfo ScreenShot
        {
            get => _screenShot;
            set => SetProperty(ref _screenShot, value);
        }

        public ObservableCollection<DeviceModelScreenShotInfo> ScreenShots
        {
            get => _screenShots;
            set => SetProperty(ref _screenShots, value);
        }

        /// <summary>
        /// Set by UpdatePageInfo. When it is true, OnGetScreenShot pads a short page with
        /// placeholder tiles.
        /// </summary>
        public bool IsNeedFlipPages
        {
            get => _isNeedFlipPages;
            set => SetProperty(ref _isNeedFlipPages, value);
        }

        /// <summary>
        /// UpdatePageInfo appends pages without removing old ones, so callers must run this before
        /// rebuilding _deviceModels and calling UpdatePageInfo; otherwise stale pages stay in
        /// front.
        /// </summary>
        protected void Clear()
        {
            _deviceModels.Clear();
            _screenShotPages.Clear();
        }

        /// <summary>
        /// Resets to the first page and slices _deviceModels into chunks of MaxScreenShotCount. For
        /// example, 20 devices set IsNeedFlipPages and give pages 0–8, 9–17 and 18–19; 9 devices
        /// give one page with no flipping; 0 devices give no pages.
        /// </summary>
        protected void UpdatePageInfo()
        {
            _currentScreenShotPageIndex = 0;
            IsNeedFlipPages = _deviceModels.Count > MaxScreenShotCount;
            for (var i = 0; i < _deviceModels.Count; i += MaxScreenShotCount)
                _screenShotPages.Add(_deviceModels.Skip(i).Take(MaxScreenShotCount).ToList());
            UpdateShowPreOrNextPage();
        }

        /// <summary>
        /// With paging on, the previous button shows unless on page 0, and the next button shows
        /// unless on the last page. Example: 3 pages at index 2 gives Pre true and Next false.
        /// </summary>
        private void UpdateShowPreOrNextPage()
        {
            if (!IsNeedFlipPages)
            {
                IsShowPrePage = false;
                IsShowNextPage = false;
            }
            else
            {
                IsShowPrePage = _currentScreenShotPageIndex != 0;
                IsShowNextPage = (_screenShotPages.Count - 1) > _currentScreenShotPageIndex;
            }
        }

        public bool IsShowPrePage
        {
            get => _isShowPrePage;
            set => SetProperty(ref _isShowPrePage, value);
        }

        /// <summary>
        /// Moves one page back, recomputes button visibility and reloads the tiles for the new page
        /// through OnGetScreenShot. It always reports executable; IsShowPrePage is false on the
        /// first page.
        /// </summary>
        public ICommand PrePageCommand
        {
            get
            {
                return new DelegateCommand<object>(res =>
                {
                    _currentScreenShotPageIndex--;
                    UpdateShowPreOrNextPage();
                    OnGetScreenShot();
                }, _ => true);
            }
        }

        public bool IsShowNextPage
        {
            get => _isShowNextPage;
            set => SetProperty(ref _isShowNextPage, value);
        }

        /// <summary>
        /// Moves one page forward, then updates visibility and reloads tiles the same way as
        /// PrePageCommand. IsShowNextPage is false on the last page.
        /// </summary>
        public ICommand NextPageCommand
        {
            get
            {
                return new DelegateCommand<object>(res =>
                {
                    _currentScreenShotPageIndex++;
                    UpdateShowPreOrNextPage();
                    OnGetScreenShot();
                }, _ => true);
            }
        }

        public ScreenShotFullScreenMode FullScreenMode
        {
            get => _fullScreenMode;
            private set
            {
                // The dependent properties are raised only when the mode actually changes.
                if (SetProperty(ref _fullScreenMode, value))
                {
                    RaisePropertyChanged(nameof(IsDownloadVisible));
                    RaisePropertyChanged(nameof(CanUseFrozenFrame));
                }
            }
        }

        /// <summary>
        /// True only in FrameCapture mode.
        /// </summary>
        public bool IsDownloadVisible => FullScreenMode == ScreenShotFullScreenMode.FrameCapture;

        /// <summary>
        /// Needs both FrameCapture mode and a frozen image. A FrameCapture viewer opened on a
        /// Closed tile has no frozen image, so this stays false.
        /// </summary>
        public bool CanUseFrozenFrame => IsDownloadVisible && FrozenFrameImage != null;

        public BitmapSource FrozenFrameImage
        {
            get => _frozenFrameImage;
            private set
            {
                if (SetProperty(ref _frozenFrameImage, value))
                {
                    RaisePropertyChanged(nameof(CanUseFrozenFrame));
                }
            }
        }

        public DateTime? FrozenScreenShotTime
        {
            get => _frozenScreenShotTime;
            private set => SetProperty(ref _frozenScreenShotTime, value);
        }

        public ICommand OpenMonitoringCommand => _openMonitoringCommand;

        public ICommand ManualScreenShotCommand => _manualScreenShotCommand;

        /// <summary>
        /// A null tile is rejected. A Closed tile is accepted even without an image; any other tile
        /// must be in a display state (IsDisplayScreenShot) and have a non-null Image.
        /// </summary>
        private static bool CanOpenMonitoring(DeviceModelScreenShotInfo info)
        {
            return info != null
                   && (info.ScreenShotState == ScreenShotState.Closed
                       || (info.ScreenShotState.IsDisplayScreenShot() && info.Image != null));
        }

        /// <summary>
        /// Validates the tile, closes any open viewer, sets ScreenShot and FullScreenMode, prepares
        /// or clears the frozen frame, then shows a new window bound to this view model.
        /// </summary>
        public void OpenScreenShotWindow(DeviceModelScreenShotInfo deviceModelScreenShotInfo, ScreenShotFullScreenMode mode)
        {
            if (!CanOpenMonitoring(deviceModelScreenShotInfo))
            {
                return;
            }

            // CloseScreenShotWindow resets the mode and the frozen frame, so it has to run before
            // the new values are assigned below.
            CloseScreenShotWindow();

            ScreenShot = deviceModelScreenShotInfo;
            FullScreenMode = mode;

            // Only a FrameCapture viewer on a tile that is not Closed gets a frozen copy. A tile
            // with no ScreenShotTime gets the current time as its frozen timestamp.
            if (mode == ScreenShotFullScreenMode.FrameCapture
                && deviceModelScreenShotInfo.ScreenShotState != ScreenShotState.Closed)
            {
                FrozenFrameImage = CloneBitmapImage(deviceModelScreenShotInfo.Image);
                FrozenScreenShotTime = deviceModelScreenShotInfo.ScreenShotTime ?? DateTime.Now;
            }
            else
            {
                ClearFrozenFrame();
            }

            // The window binds to ScreenShot, FullScreenMode and the frozen-frame properties
            // through this DataContext.
            _screenShotWindows = new ScreenShotWindows
            {
                DataContext = this
            };
            // Handles the user closing the window, so the field and full-screen state are reset on
            // that path too.
            _screenShotWindows.Closed += OnScreenShotWindowClosed;
            _screenShotWindows.Show();
        }

        public void OpenFrameCaptureWindow(DeviceModelScreenShotInfo deviceModelScreenShotInfo)
        {
            OpenScreenShotWindow(deviceModelScreenShotInfo, ScreenShotFullScreenMode.FrameCapture);
        }

        /// <summary>
        /// A Closed tile opens the frame viewer at once, with no frozen image. Otherwise a manual
        /// capture is awaited, and the viewer opens only if the capture reports success and left a
        /// non-null Image.
        /// </summary>
        public async Task ManualScreenShotAndOpenFrameAsync(DeviceModelScreenShotInfo deviceModelScreenShotInfo)
        {
            if (deviceModelScreenShotInfo.ScreenShotState == ScreenShotState.Closed)
            {
                OpenFrameCaptureWindow(deviceModelScreenShotInfo);
                return;
            }

            // ConfigureAwait(true) resumes on the captured context, so the window is created back
            // on the UI thread.
            if (await deviceModelScreenShotInfo.OnManualScreenShot().ConfigureAwait(true)
                && deviceModelScreenShotInfo.Image != null)
            {
                OpenFrameCaptureWindow(deviceModelScreenShotInfo);
            }
        }

        /// <summary>
        /// Does nothing when no window is open. The Closed handler is detached before Close so
        /// OnScreenShotWindowClosed does not run, and the reset is done here instead.
        /// </summary>
        public void CloseScreenShotWindow()
        {
            if (_screenShotWindows == null)
            {
                return;
            }

            _screenShotWindows.Closed -= OnScreenShotWindowClosed;
            _screenShotWindows.Close();
            _screenShotWindows = null;
            ResetFullScreenState();
        }

        /// <summary>
        /// Runs when the user closes the window. It clears the field and resets the mode to
        /// Monitoring and the frozen frame to empty.
        /// </summary>
        private void OnScreenShotWindowClosed(object sender, EventArgs e)
        {
            if (sender is ScreenShotWindows window)
            {
                window.Closed -= OnScreenShotWindowClosed;
            }

            _screenShotWindows = null;
            ResetFullScreenState();
        }

        private void ResetFullScreenState()
        {
            FullScreenMode = ScreenShotFullScreenMode.Monitoring;
            ClearFrozenFrame();
        }

        private void ClearFrozenFrame()
        {
            FrozenFrameImage = null;
            FrozenScreenShotTime = null;
        }

        /// <summary>
        /// Null gives null. The WriteableBitmap copies the pixels, and Freeze makes the copy
        /// read-only and usable from any thread, so it stays independent of the source image.
        /// </summary>
        private static BitmapSource CloneBitmapImage(System.Windows.Media.Imaging.BitmapImage source)
        {
            if (source == null)
            {
                return null;
            }

            var frozenBitmap = new WriteableBitmap(source);
            frozenBitmap.Freeze();
            return frozenBitmap;
        }

        /// <summary>
        /// Cancels pending manual refreshes and queued captures for the current tiles. It then
        /// clears the collection, selection, devices and pages synchronously on the UI dispatcher,
        /// and only afterwards, at background priority, clears Image and ScreenShotTime on the old
        /// tiles once the view no longer shows them.
        /// </summary>
        private void ClearScreenShotState()
        {
            var oldScreenShots = ScreenShots.ToList();

            foreach (var screenShot in oldScreenShots)
            {
                screenShot.CancelManualScreenShotRefresh();
                BatchGetScreenShotService.Instance.RemoveGetScreenShotTask(screenShot);
            }

            UiDispatcherProvider.Invoke(() =>
            {
                // 先从界面移除，避免视图继续绑定旧对象。
                ScreenShots.Clear();
                ScreenShot = null;
                Clear();
            }, UiDispatchPriority.Normal);

            UiDispatcherProvider.Post(() =>
            {
                foreach (var deviceModelScreenShotInfo in oldScreenShots)
                {
                    deviceModelScreenShotInfo.Image = null;
                    deviceModelScreenShotInfo.ScreenShotTime = null;
                }
            }, UiDispatchPriority.Background);
        }

        /// <summary>
        /// Rebuilds ScreenShots for the current page. It remembers the old serial numbers, cancels
        /// manual refreshes, fetches new tile infos from the batch service, closes the viewer,
        /// unregisters the old handlers, replaces the tiles (padding when paging), and registers
        /// handlers for the new tiles.
        /// </summary>
        public async void OnGetScreenShot()
        {
            NLogHelper.LogInfo(LogModuleType.Screenshot, "开始截图");
            // Old serial numbers are captured before ScreenShots is cleared, so their handlers can
            // be unregistered further down. Blank values and duplicates are dropped.
            var distinctsn = ScreenShots.Select(x => x.Sn).Where(sn => !string.IsNullOrWhiteSpace(sn)).Distinct().Cast<string>().ToList();
            var currentPageList = new List<DeviceModel>();
            // When the index has no page (for example, no devices at all), an empty list is passed
            // to the batch service.
            if (_screenShotPages.Count > _currentScreenShotPageIndex)
            {
                currentPageList = _screenShotPages[_currentScreenShotPageIndex];
            }
            foreach (var item in ScreenShots)
            {
                item.CancelManualScreenShotRefresh();
            }
            var deviceModelScreenShotInfos = BatchGetScreenShotService.Instance.GetScreenShotInfos(currentPageList);
            LogModuleType logModuleType = LogModuleType.Screenshot;
            NLogHelper.LogInfo(logModuleType, $"截图返回 {deviceModelScreenShotInfos?.Count}");
            CloseScreenShotWindow();
            if (IsOnLoaded)
            {
                if (distinctsn.Count > 0)
                {
                    UnSubscribes(distinctsn);
                }
            }

            ScreenShots.Clear();

            // A null result leaves ScreenShots empty and registers no handlers.
            if (deviceModelScreenShotInfos != null)
            {
                ScreenShots.AddRange(deviceModelScreenShotInfos);
                if (IsNeedFlipPages)
                {
                    // Pads the page to nine tiles with NotConnected placeholders so the grid keeps
                    // its shape. Example: page 3 of 20 devices returns 2 tiles and gets 7
                    // placeholders. Placeholders have no serial number, so Subscribes skips them.
                    if (deviceModelScreenShotInfos.Count < 9)
                    {
                        for (var i = deviceModelScreenShotInfos.Count; i < 9; i++)
                        {
                            ScreenShots.Add(new DeviceModelScreenShotInfo
                            {
                                ScreenShotState = ScreenShotState.NotConnected
                            });
                        }
                    }
                }

                if (IsOnLoaded)
                {
                    // A separate list is built from ScreenShots here and passed to Subscribes.
                    var list = new List<DeviceModelScreenShotInfo>(ScreenShots.Count);
                    foreach (var item in ScreenShots)
                    {
                        list.Add(item);
                    }

                    Subscribes(list);
                }
            }

            NLogHelper.LogInfo(LogModuleType.Screenshot, "完成截图");
        }

        #region 多语言管理

        /// <summary>
        /// 多语言变更回调
        /// </summary>
        private void LangChanged(object sender, LanguageType e)
        {
            // Records the new language and asks each tile to refresh its text, working over a copy
            // of the collection. Any exception is logged and not rethrown.
            try
            {
                _languageType = e;
                NLogHelper.LogInfo($"ScreenShotViewModel LangChanged {e}");

                var screenShots = ScreenShots.ToList();
                foreach (var deviceModelScreenShotInfo in screenShots)
                {
                    deviceModelScreenShotInfo.UpdateLanguage();
                }
            }
            catch (Exception exception)
            {
                NLogHelper.LogError("多语言异常", exception);
            }
        }
        #endregion

        #region 设备截图状态管理
        /// <summary>
        /// Tiles with a blank serial number (such as the padding placeholders) are skipped. Each
        /// other tile gets three topic handlers tagged with _currentGuid.
        /// </summary>
        private void Subscribes(List<DeviceModelScreenShotInfo> deviceModelScreenShotInfos)
        {
            foreach (var deviceModelScreenShotInfo in deviceModelScreenShotInfos)
            {
                if (!string.IsNullOrWhiteSpace(deviceModelScreenShotInfo.Sn))
                {
                    NLogHelper.LogInfo(LogModuleType.Screenshot, $"{deviceModelScreenShotInfo.Sn} Subscribes tag:{_currentGuid} {deviceModelScreenShotInfo.GetHashCode()}");

                    SubscribeSourceSwitch(deviceModelScreenShotInfo.Sn, deviceModelScreenShotInfo);
                    SubscribePlayChanged(deviceModelScreenShotInfo.Sn, deviceModelScreenShotInfo);
                    SubscribeRegionPlayProgramInfo(deviceModelScreenShotInfo.Sn, deviceModelScreenShotInfo);
                }
            }
        }

        /// <summary>
        /// The handler checks the topic and serial number again, decodes the payload as UTF-8 JSON,
        /// and acts only on a SwitchFinish step that carries data.
        /// </summary>
        private void SubscribeSourceSwitch(string sn, DeviceModelScreenShotInfo deviceModelScreenShotInfo)
        {
            WebSocketManager.Instance.RegisterTopicHandler(
                sn,
                MessageTopic.avstream_cmd_switch_ack,
                true,
                (topic, resultSn, result) =>
                {
                    if (topic == MessageTopic.avstream_cmd_switch_ack.ToString() && resultSn.Equals(sn))
                    {
                        var resul = iJsonConvert.DeserializeObject<WSMessage<WSSourceSwitchStep>>(
                            System.Text.Encoding.UTF8.GetString(result.Span))?.data;

                        if (resul != null && resul.Step == SourceSwitchStep.SwitchFinish && resul.Data!=null)
                        {
                            deviceModelScreenShotInfo.UpdateSourceFromWebSocket(resul.Data.IsInternalSource, resul.Data.Name);
                            // 处理屏幕源切换的通用逻辑
                            CheckWSScreenSourceStateChange(resul.Data, deviceModelScreenShotInfo);
                        }
                    }
                }, _currentGuid);
        }


        /// <summary>
        /// Internal source: the whole current page is reloaded when the message came from
        /// MessageCenter or the tile was showing ExternalSource; otherwise nothing happens.
        /// External source: any queued capture is removed, and one second later, in a continuation,
        /// the tile is set to ExternalSource with the source name.
        /// </summary>
        private void ApplyScreenSourceSwitchAfter(bool isInternalSource, string name, DeviceModelScreenShotInfo deviceModelScreenShotInfo, string origin, string correlationId)
        {
            if (isInternalSource)
            {
                if (origin == "MessageCenter" || ScreenShotState.ExternalSource == deviceModelScreenShotInfo.ScreenShotState)
                {
                    NLogHelper.LogInfo(LogModuleType.Screenshot, $"{deviceModelScreenShotInfo.Sn} SourceSwitch origin={origin} corr={correlationId} 切到内源，重新获取截图");
                    OnGetScreenShot();
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Screenshot, $"{deviceModelScreenShotInfo.Sn} SourceSwitch origin={origin} corr={correlationId} {isInternalSource} {name} 内源：根据屏幕状态更新;无需处理");
                }
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Screenshot, $"{deviceModelScreenShotInfo.Sn} SourceSwitch origin={origin} corr={correlationId} {isInternalSource} {name} 外源：直接更新界面显示");
                BatchGetScreenShotService.Instance.RemoveGetScreenShotTask(deviceModelScreenShotInfo);
                Task.Delay(1000).ContinueWith(x=>
                {
                    deviceModelScreenShotInfo.SetScreenShotState(ScreenShotState.ExternalSource, null, name);
                });
            }
        }

        /// <summary>
        /// 处理 MessageCenter 广播的屏幕源切换消息。
        /// 与 WS 处理逻辑保持一致，但消息来自 MessageCenter 而非 WebSocket 直接订阅。
        /// </summary>
        private void OnScreenSourceSwitchMessageCenter(object sender, MessageEventArgs message)
        {
            if (message.Data is not ScreenSourceSwitchMessage msg)
            {
                NLogHelper.LogInfo(LogModuleType.Screenshot, "OnScreenSourceSwitchMessageCenter received invalid payload type: " + message.Data?.GetType().Name);
                return;
            }

            var deviceModelScreenShotInfo = ScreenShots.FirstOrDefault(x => x.Sn == msg.Sn);
            if (deviceModelScreenShotInfo == null)
            {
                NLogHelper.LogInfo(LogModuleType.Screenshot,
                    $"[Screenshot] OnScreenSourceSwitchMessageCenter sn={msg.Sn} not found in ScreenShots (count={ScreenShots.Count}), ignored.");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Screenshot,
                $"[Screenshot] OnScreenSourceSwitchMessageCenter sn={msg.Sn} isInternal={msg.IsInternalSource} name={msg.Name} corr={msg.CorrelationId}");
            deviceModelScreenShotInfo.UpdateSourceFromWebSocket(msg.IsInternalSource, msg.Name);
            ApplyScreenSourceSwitchAfter(msg.IsInternalSource, msg.Name, deviceModelScreenShotInfo, "MessageCenter", msg.CorrelationId);
        }

         /// <summary>
         /// Entry point for a switch acknowledged over WebSocket. It uses origin WS, so a switch to
         /// the internal source reloads the page only when the tile was showing ExternalSource.
         /// </summary>
         private void CheckWSScreenSourceStateChange(WSScreenSourceStateChange data, DeviceModelScreenShotInfo deviceModelScreenShotInfo)
        {
            NLogHelper.LogInfo(LogModuleType.Screenshot, $"{deviceModelScreenShotInfo.Sn} SourceSwitch origin=WS corr=NA {data.IsInternalSource} {data.Name}");

            deviceModelScreenShotInfo.UpdateSourceFromWebSocket(data.IsInternalSource, data.Name);
            ApplyScreenSourceSwitchAfter(data.IsInternalSource, data.Name, deviceModelScreenShotInfo, "WS", "NA");
        }

        /// <summary>
        /// On each play event the handler caches the play type, marks the play condition ready, and
        /// republishes the event on MessageCenter. It then continues only when both readiness
        /// conditions hold and the tile shows the internal source.
        /// </summary>
        private void SubscribePlayChanged(string sn, DeviceModelScreenShotInfo deviceModelScreenShotInfo)
        {
            WebSocketManager.Instance.RegisterTopicHandler(
                sn,
                MessageTopic.av_event_play,
                true,
                (topic, resultSn, result) =>
                {
                    if (topic == MessageTopic.av_event_play.ToString() && resultSn.Equals(sn))
                    {
                        var resul = iJsonConvert.DeserializeObject<WSMessage<WSPlayEvent>>(
                            System.Text.Encoding.UTF8.GetString(result.Span))?.data;
                   

                        if (resul != null)
                        {
                            NLogHelper.LogInfo(LogModuleType.Screenshot, $"[Screenshot] {resultSn} play_event recv playType={resul.PlayType} internal={deviceModelScreenShotInfo.IsInternalSource} screenshotState={deviceModelScreenShotInfo.ScreenShotState} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                            deviceModelScreenShotInfo.CachedPlayEventPlayType = resul.PlayType;
                            deviceModelScreenShotInfo.MarkPlayConditionReady();
                            // The tile's serial number is written into the event (or an empty
                            // string if it has none), so receivers of the broadcast can filter by
                            // device.
                            resul.Sn = deviceModelScreenShotInfo.Sn ?? "";
                            // 全局广播播放状态变化，由各处理器自行过滤
                            MessageCenter.Instance.Publish("DEVICE_PLAY_STATUS_CHANGED", new MessageEventArgs("DEVICE_PLAY_STATUS_CHANGED", resul));
                            NLogHelper.LogInfo(LogModuleType.MessageCenter, $"{resultSn} SubscribePlayChanged Publish DEVICE_PLAY_STATUS_CHANGED id={resul.Id} playType={resul.PlayType}");

                            if (!deviceModelScreenShotInfo.AreScreenshotConditionsReady)
                            {
                                NLogHelper.LogInfo(LogModuleType.Screenshot, $"{resultSn} play_event 等待双条件就绪 sourceReady={deviceModelScreenShotInfo.IsSourceConditionReady} playReady={deviceModelScreenShotInfo.IsPlayConditionReady}");
                                return;
                            }

                            if (!deviceModelScreenShotInfo.IsInternalSource)
                            {
                                NLogHelper.LogInfo(LogModuleType.Screenshot, resultSn + " play_event 双条件已就绪但为外源，跳过截图判定");
                                return;
                            }

                            // PlayType 2 clears the program-list cache and then queues a capture;
                            // 0, 1 and 3 queue a capture; any other value takes an immediate
                            // capture through GetScreenShot.
                            if (resul.PlayType == 2)
                            {
                                NLogHelper.LogInfo(LogModuleType.Screenshot, $"{resultSn} SubscribePlayChanged {resul.PlayType} 停止播放，继续截图 {deviceModelScreenShotInfo.GetHashCode()}");
                                NormalSingleton<DeviceProgramManager>.Instance.ClearDeviceProgramListCacheBySn(sn);
                                var device = _deviceModels.FirstOrDefault(x => x.Sn == sn);
                                BatchGetScreenShotService.Instance.AddGetScreenShotTask(device, deviceModelScreenShotInfo);
                            }
                            else if (resul.PlayType == 1 || resul.PlayType == 3 || resul.PlayType == 0)
                            {
                                //0播放开始
                                NLogHelper.LogInfo(LogModuleType.Screenshot, $"{resultSn} SubscribePlayChanged {resul.PlayType} 播放或暂停后的恢复播放，开始截图 {deviceModelScreenShotInfo.GetHashCode()}");
                                var device = _deviceModels.FirstOrDefault(x => x.Sn == sn);
                                BatchGetScreenShotService.Instance.AddGetScreenShotTask(device, deviceModelScreenShotInfo);
                                NLogHelper.LogInfo(LogModuleType.Screenshot, $"[Screenshot] {resultSn} start screenshot task queued (AddGetScreenShotTask). deviceSn={device?.Sn} page={_deviceModels.IndexOf(device)} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                            }
                            else
                            {
                                NLogHelper.LogInfo(LogModuleType.Screenshot, $"{resultSn} SubscribePlayChanged {resul.PlayType} 暂停，手动截图");
                                BatchGetScreenShotService.Instance.GetScreenShot(deviceModelScreenShotInfo);
                            }
                        }
                    }
                }, _currentGuid);
        }

        /// <summary>
        /// Stores the region play list from the event (null when the payload has no data), marks
        /// the play condition ready, and, for a ready internal-source tile whose device is in
        /// _deviceModels, refreshes the screenshot from the WebSocket cache. Exceptions are logged.
        /// </summary>
        private void SubscribeRegionPlayProgramInfo(string sn, DeviceModelScreenShotInfo deviceModelScreenShotInfo)
        {
            WebSocketManager.Instance.RegisterTopicHandler(
                sn,
                MessageTopic.av_event_play_region_program,
                true,
                (topic, resultSn, result) =>
                {
                    if (topic != MessageTopic.av_event_play_region_program.ToString() || !resultSn.Equals(sn))
                    {
                        return;
                    }

                    try
                    {
                        var regionPlayList = iJsonConvert.DeserializeObject<WSMessage<WSPlayRegionProgramInfo>>(
                            System.Text.Encoding.UTF8.GetString(result.Span))?.data?.RegionPlayList;
                        deviceModelScreenShotInfo.UpdateRegionPlayListFromWebSocket(regionPlayList);
                        deviceModelScreenShotInfo.MarkPlayConditionReady();

                        if (!deviceModelScreenShotInfo.AreScreenshotConditionsReady)
                        {
                            return;
                        }

                        if (!deviceModelScreenShotInfo.IsInternalSource)
                        {
                            return;
                        }

                        var device = _deviceModels.FirstOrDefault(x => x.Sn == sn);
                        if (device != null)
                        {
                            BatchGetScreenShotService.Instance.RefreshScreenShotFromWebSocketCache(device, deviceModelScreenShotInfo);
                        }
                    }
                    catch (Exception exception)
                    {
                        NLogHelper.LogError(LogModuleType.Screenshot, "play_region_program_info " + sn, exception);
                    }
                }, _currentGuid);
        }

        /// <summary>
        /// For each serial number, removes the three topic handlers this instance registered,
        /// matched by _currentGuid.
        /// </summary>
        private void UnSubscribes(List<string> snList)
        {
            foreach (var sn in snList)
            {
                NLogHelper.LogInfo(LogModuleType.Screenshot, sn + " Subscribes Un tag:" + _currentGuid);
                UnSubscribeSourceSwitchChanged(sn);
                UnSubscribePlayChanged(sn);
                UnSubscribeRegionPlayProgramInfo(sn);
            }
        }

        private void UnSubscribeSourceSwitchChanged(string sn)
        {
            WebSocketManager.Instance.UnregisterTopicHandler(
                sn,
                MessageTopic.avstream_cmd_switch_ack,
                _currentGuid);
        }


        private void UnSubscribePlayChanged(string sn)
        {
            WebSocketManager.Instance.UnregisterTopicHandler(
                sn,
                MessageTopic.av_event_play,
                _currentGuid);
        }

        private void UnSubscribeRegionPlayProgramInfo(string sn)
        {
            WebSocketManager.Instance.UnregisterTopicHandler(
                sn,
                MessageTopic.av_event_play_region_program,
                _currentGuid);
        }

        /// <summary>
        /// Reacts to a DeviceStatusChanged message only for a tile that has a DeviceModel and whose
        /// stored status differs. OFFLINE maps to NotOnline and NOT_LOAD maps to Offline, and both
        /// drop the queued capture; any other status queues one.
        /// </summary>
        private void DeviceModelChanged(object data, MessageEventArgs message)
        {
            var objData = message.Data;
            if (objData is DeviceModel device)
            {
                var screenShot = ScreenShots.FirstOrDefault(x => x.Sn == device.Sn);
                if (screenShot != null)
                {
                    if (screenShot.DeviceModel != null)
                    {
                        if (screenShot.DeviceStatus != device.Status)
                        {
                            if (device.Status == DeviceStatus.OFFLINE)
                            {
                                //设备离线
                                NLogHelper.LogInfo(LogModuleType.Screenshot, device.Sn + " DeviceModelChanged 设备离线");
                                BatchGetScreenShotService.Instance.RemoveGetScreenShotTask(screenShot);
                                screenShot.SetScreenShotState(ScreenShotState.NotOnline);
                            }
                            else if (device.Status == DeviceStatus.NOT_LOAD)
                            {
                                //设备上线，未登录
                                NLogHelper.LogInfo(LogModuleType.Screenshot, device.Sn + " DeviceModelChanged 设备在线未登录");
                                BatchGetScreenShotService.Instance.RemoveGetScreenShotTask(screenShot);
                                screenShot.SetScreenShotState(ScreenShotState.Offline);
                            }
                            else
                            {
                                //设备上线，正常状态
                                NLogHelper.LogInfo(LogModuleType.Screenshot, device.Sn + " DeviceModelChanged 设备在线已登录");
                                BatchGetScreenShotService.Instance.AddGetScreenShotTask(device, screenShot);
                            }

                            // The new status is stored so a repeated message with the same status
                            // is ignored.
                            screenShot.DeviceStatus = device.Status;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
