/*
 * View model for the device screen's right-hand panel. It keeps six tab flags (program, schedule,
 * settings, monitoring, protocol debugging and real-time debugging), resolves the matching WPF
 * Page through WpfPageHelper, and hands that page to the owner's refresh callback through
 * UpdatePage. A tree selection arrives through the base overrides and picks a landing page from
 * the current flags and from whether the device supports protocol debugging. The program page
 * shares one ProgramPage between two lazily created view models, and device activation for it is
 * posted to the UI dispatcher. Auto-login and per-serial status messages, together with login,
 * logout and status callbacks, drive IsLogin, IsDeviceOffline, IsAutoLogining and IsDeviceRestart,
 * and they swap the monitoring or real-time page to an offline page and back. Tab commands first
 * await any pending hover screenshot, so a capture of the program page finishes before the page is
 * replaced.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Base.MessageCenter;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;

using Brireria.UI.Common.Helper;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.Service;
using Brireria.UI.Device.View;
using Brireria.UI.RealTimeDebug.View;
using Brireria.UI.RealTimeDebug.ViewModel;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel;
using Brireria.UI.Schedule.View;
using Brireria.UI.Schedule.ViewModel;
using Brireria.Core.Device.Diagnostics;
using TrackingPointDevicePageName = Brireria.Base.TrackingPoint.Models.Enums.DevicePageName;
using TrackingPointDeviceTabClickOperationType = Brireria.Base.TrackingPoint.Models.Enums.DeviceTabClickOperationType;
using TrackingPointProperties = Brireria.Base.TrackingPoint.Models.Properties;
using CoreDeviceOnlineStatus = brireria.Core.Device.Model.Device.DeviceStatus;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// Passes false to the UiDeviceSelectedViewModel constructor. OnLoaded, OnUnLoad and the
    /// tree-selection, login, logout and status hooks below are overrides of base members, and
    /// SetProperty is inherited.
    /// </summary>
    internal class ScreenOnlinePageViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Pack URIs given to WpfPageHelper.GetPage. PagePath is also set to the URI of the page
        /// being requested, so later code can read which page was last chosen.
        /// </summary>
        private const string REALTIME_DEBUGGING_VIEW_PATH = "/UI.RealTimeDebug;component/View/DebugPage.xaml";
        private const string SCHEDULE_PAGE_VIEW_PATH = "/UI.Schedule;component/View/SchedulePage.xaml";
        private const string SETTINGS_VIEW_PATH = "/UI.Controls;component/View/Settings.xaml";
        private const string PROGRAM_PAGE_VIEW_PATH = "/UI.Program;component/View/ProgramPage.xaml";
        private const string MONITORINGPAGE_VIEW_PATH = "/UI.MonitorControl;component/View/MainControlPage.xaml";
        private const string GROUP_MONITORINGPAGE_VIEW_PATH = "/UI.MonitorControl;component/View/Group/GroupMainControlPage.xaml";
        /// <summary>
        /// Owner-supplied callback that receives each chosen page. UpdatePage is its only caller
        /// here.
        /// </summary>
        private readonly Action<object> _refresh;
        /// <summary>
        /// Two program view models share the single ProgramPage by swapping its DataContext. This
        /// one backs the normal program tab, and the Jt one (built with isJt: true) backs the
        /// protocol-debugging tab.
        /// </summary>
        private ProgramPageViewModel? _tbProgramPageViewModel;
        private ProgramPageViewModel? _jtProgramPageViewModel;
        /// <summary>
        /// Guards the lazy creation in GetTbProgramPageViewModel and GetJtProgramPageViewModel, so
        /// racing callers end up sharing one instance.
        /// </summary>
        private readonly object _programPageViewModelLock;
        private readonly WpfPageHelper _wpfPageHelper;
        /// <summary>
        /// Set on every device selection to whether protocol-debugging support differs from the
        /// previously selected device. The next program or protocol-debugging click consumes it so
        /// that click clears the program list, and then resets it.
        /// </summary>
        private bool _isChangedDeviceType;
        /// <summary>
        /// Serial last passed to DeferActivateProgramPage. Activating the same serial again does
        /// not clear the program page's contents.
        /// </summary>
        private string? _lastProgramPageActivatedSn;
        private bool _isLoaded;
        /// <summary>
        /// Keeps OnLoaded from subscribing twice and lets OnUnLoad unsubscribe only once per load.
        /// </summary>
        private bool _runtimeMessageSubscribed;
        /// <summary>
        /// Login or offline-tip dialog last opened by ShowLogin. While it is visible, ShowLogin
        /// opens no second dialog.
        /// </summary>
        private Window page;
        /// <summary>
        /// Currently selected device, null until the first device is selected. Only
        /// OnTreeItemSelectChanged assigns it, and group selections and IP-gated devices leave the
        /// previous value in place.
        /// </summary>
        private TreeDeviceItemModel? _treeDeviceItemModel;
        /// <summary>
        /// 选中的是分组：监控页显示分组监控
        /// </summary>
        private bool _isGroupSelected;
        /// <summary>
        /// Status recorded at the last selection, login or status change.
        /// OnTreeDeviceItemStatusChanged reads it as the old status when it detects an
        /// offline-to-online transition, and a null value falls back to default(DeviceStatus).
        /// </summary>
        private CoreDeviceOnlineStatus? _lastDeviceStatus;
        /// <summary>
        /// Message type currently subscribed for status changes of the selected device, of the form
        /// "DeviceStatusChanged" + serial. It is null when no such subscription exists.
        /// </summary>
        private string? _selectedDeviceStatusMessageType;
        /// <summary>
        /// Header tab flags. Every page-switch method writes all six page flags and leaves exactly
        /// one of them true, while ControlBtnCheck is not touched by any of those methods.
        /// </summary>
        private bool _programBtnCheck;
        private bool _scheduleBtnCheck;
        private bool _monitoringBtnCheck;
        private bool _controlBtnCheck;
        private bool _settingsBtnCheck;
        private bool _protocolDebuggingCheck;
        /// <summary>
        /// Status flags are written from several paths (selection, login, logout, status messages
        /// and auto-login), and whichever write comes last wins.
        /// </summary>
        private bool _isLogin;
        private bool _isDeviceOffline;
        private bool _isDeviceRestart;
        private bool _isAutoLogining;
        private bool _isShowProtocolDebugging;
        /// <summary>
        /// Page last handed to _refresh. Before a different page replaces it, its program or
        /// schedule view model is unloaded, and hover screenshots are taken only while it is the
        /// ProgramPage.
        /// </summary>
        private Page? _currentPage;
        // 截图防抖相关字段
        private DateTime _lastScreenShotTime = DateTime.MinValue;
        /// <summary>
        /// Pending hover capture. TakeScreenShotOnHover sets it, DoScreenShotAsync's finally clears
        /// it, and tab commands await it through OnScreenShot.
        /// </summary>
        private Task? _screenShotTask;
        /// <summary>
        /// Milliseconds compared against the time since the last capture start, not since the last
        /// capture finished.
        /// </summary>
        private const int ScreenShotThrottleMs = 2000; // 2秒防抖间隔

        /// <summary>
        /// The program tab starts selected, so EnsureFramePageShellLoaded and
        /// GetDeviceSelectionLandingPage lean toward the program page until the user clicks another
        /// tab.
        /// </summary>
        public ScreenOnlinePageViewModel(Action<object> refresh) : base(false)
        {
            _refresh = refresh;
            _programPageViewModelLock = new object();
            _wpfPageHelper = new WpfPageHelper();
            _programBtnCheck = true;
        }

        /// <summary>
        /// Double-checked lazy creation. The unlocked read returns an existing instance cheaply,
        /// and ??= inside the lock ensures two callers that both saw null still create only one
        /// ProgramPageViewModel.
        /// </summary>
        private ProgramPageViewModel GetTbProgramPageViewModel()
        {
            if (_tbProgramPageViewModel != null) return _tbProgramPageViewModel;
            lock (_programPageViewModelLock)
            {
                return _tbProgramPageViewModel ??= new ProgramPageViewModel();
            }
        }

        /// <summary>
        /// Same lazy pattern as GetTbProgramPageViewModel, but the instance is built with isJt:
        /// true and is handed out for the protocol-debugging page.
        /// </summary>
        private ProgramPageViewModel GetJtProgramPageViewModel()
        {
            if (_jtProgramPageViewModel != null) return _jtProgramPageViewModel;
            lock (_programPageViewModelLock)
            {
                return _jtProgramPageViewModel ??= new ProgramPageViewModel(isJt: true);
            }
        }

        /// <summary>
        /// Subscribes the auto-login message before calling the base. Repeated loads stay harmless
        /// because SubscribeRuntimeMessages returns early once _runtimeMessageSubscribed is set.
        /// </summary>
        public override void OnLoaded()
        {
            _isLoaded = true;
            SubscribeRuntimeMessages();

            base.OnLoaded();
            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnlinePageVM.OnLoaded subscribed runtime messages");
        }

        /// <summary>
        /// Loads a page only when none has been shown yet. The caller argument appears only in the
        /// log lines.
        /// </summary>
        private void EnsureFramePageShellFallback(string caller)
        {
            if (_currentPage != null)
            {
                NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnline EnsureFramePageShellLoaded fallback skip caller=" + caller + " reason=currentPageReady");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnline EnsureFramePageShellLoaded fallback begin caller=" + caller);
            EnsureFramePageShellLoaded();
            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnline EnsureFramePageShellLoaded fallback end caller=" + caller);
        }

        /// <summary>
        /// With a page already shown, that page is pushed again. Otherwise the flags are tried in
        /// priority order: protocol debugging first, then program (also taken when none of
        /// schedule, settings, monitoring or real-time is set), then schedule, settings, monitoring
        /// and real-time. For example, if both ScheduleBtnCheck and MonitoringBtnCheck were true,
        /// the schedule page would win.
        /// </summary>
        private void EnsureFramePageShellLoaded()
        {
            if (_currentPage != null)
            {
                // Re-sending the same page is cheap because CleanupCurrentPageBeforeSwitch returns
                // on reference equality, so the current view model is not unloaded.
                UpdatePage(_currentPage);
                return;
            }

            if (ProtocolDebuggingCheck)
            {
                PrepareProgramPageShell(useJtProgram: true, caller: nameof(EnsureFramePageShellLoaded));
                return;
            }

            // Reaching this point means protocol debugging is off. The program page is used when
            // its flag is on or when no other page flag is set, so the branches below run only
            // when one of those four flags is true.
            if (ProgramBtnCheck || (!ScheduleBtnCheck && !SettingsBtnCheck && !MonitoringBtnCheck && !RealTimeDebuggingCheck))
            {
                PrepareProgramPageShell(useJtProgram: false, caller: nameof(EnsureFramePageShellLoaded));
                return;
            }

            if (ScheduleBtnCheck)
            {
                PagePath = SCHEDULE_PAGE_VIEW_PATH;
            }
            else if (SettingsBtnCheck)
            {
                PagePath = SETTINGS_VIEW_PATH;
            }
            else if (MonitoringBtnCheck)
            {
                PagePath = MONITORINGPAGE_VIEW_PATH;
            }
            else if (RealTimeDebuggingCheck)
            {
                PagePath = REALTIME_DEBUGGING_VIEW_PATH;
            }

            if (string.IsNullOrWhiteSpace(PagePath))
            {
                return;
            }

            // GetPage may return null, in which case the frame is left as it was.
            var page = _wpfPageHelper.GetPage(PagePath);
            if (page != null)
            {
                UpdatePage(page);
            }
        }

        /// <summary>
        /// Resets the subscription flag before unsubscribing, so a second unload does nothing.
        /// After the next OnLoaded only the auto-login message comes back, and the per-device
        /// status subscription returns only on the next OnTreeItemSelectChanged.
        /// </summary>
        public override void OnUnLoad()
        {
            _isLoaded = false;
            base.OnUnLoad();

            if (_runtimeMessageSubscribed)
            {
                _runtimeMessageSubscribed = false;
                UnsubscribeSelectedDeviceStatusMessage();
                MessageCenter.Instance.Unsubscribe(
                    "DeviceAutoLoginStatusChanged",
                    OnDeviceAutoLoginStatusChanged);
            }
        }

        /// <summary>
        /// Subscribes the auto-login message once per load, with the delivery thread and priority
        /// options passed as written.
        /// </summary>
        private void SubscribeRuntimeMessages()
        {
            if (_runtimeMessageSubscribed)
            {
                return;
            }

            _runtimeMessageSubscribed = true;

            MessageCenter.Instance.Subscribe(
                "DeviceAutoLoginStatusChanged",
                OnDeviceAutoLoginStatusChanged,
                deliverOnSubscriberThread: false,
                priority: System.Windows.Threading.DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Keeps at most one per-device status subscription. With serial ABC the type is
        /// "DeviceStatusChangedABC", and selecting ABC again matches ordinally and returns without
        /// resubscribing. Selecting a different serial unsubscribes the old type first, so only the
        /// selected device's messages reach OnDeviceStatusChanged. Null, empty or whitespace
        /// serials throw from ThrowIfNullOrWhiteSpace before anything changes.
        /// </summary>
        private void SubscribeSelectedDeviceStatusMessage(string sn)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sn, nameof(sn));

            var messageType = $"DeviceStatusChanged{sn}";
            if (string.Equals(_selectedDeviceStatusMessageType, messageType, StringComparison.Ordinal))
            {
                return;
            }

            // Must run before subscribing the new type, because it clears
            // _selectedDeviceStatusMessageType, which is set again only after Subscribe.
            UnsubscribeSelectedDeviceStatusMessage();
            MessageCenter.Instance.Subscribe(
                messageType,
                OnDeviceStatusChanged,
                deliverOnSubscriberThread: false,
                priority: System.Windows.Threading.DispatcherPriority.DataBind);
            _selectedDeviceStatusMessageType = messageType;
        }

        /// <summary>
        /// Does nothing when no type is recorded. Clearing the field afterwards lets the same
        /// serial subscribe again later, for example after the group monitoring page has
        /// unsubscribed.
        /// </summary>
        private void UnsubscribeSelectedDeviceStatusMessage()
        {
            if (string.IsNullOrWhiteSpace(_selectedDeviceStatusMessageType))
            {
                return;
            }

            MessageCenter.Instance.Unsubscribe(
                _selectedDeviceStatusMessageType,
                OnDeviceStatusChanged);
            _selectedDeviceStatusMessageType = null;
        }
        /// <summary>
        /// Ignores payloads that are not a DeviceModel and any device other than the selected one.
        /// It compares whether the old and new statuses are Online and updates IsLogin only when
        /// that answer changes. Examples: OnlineNotLogged to Online sets IsLogin true, and Online
        /// to Offline sets it false. Offline to OnlineNotLogged is false on both sides and leaves
        /// IsLogin alone. A missing or non-model OldData counts as not Online.
        /// </summary>
        private void OnDeviceStatusChanged(object? sender, MessageEventArgs e)
        {
            // 获取设备状态变化的数据
            if (e.Data is not DeviceModel newDeviceModel)
                return;

            // 检查是否是当前选中的设备
            if (_treeDeviceItemModel == null ||
                    _treeDeviceItemModel.DeviceModel.Sn != newDeviceModel.Sn)
                return;

            brireria.Core.Device.Model.Device.DeviceModel? oldDeviceModel = null;
            if (e.OldData is brireria.Core.Device.Model.Device.DeviceModel prevDevice)
            {
                oldDeviceModel = prevDevice;
            }

            // 检查是否是从未登录变为已登录
            bool oldIsLogin = oldDeviceModel?.Status == brireria.Core.Device.Model.Device.DeviceStatus.Online;
            bool newIsLogin = newDeviceModel.Status == brireria.Core.Device.Model.Device.DeviceStatus.Online;

            if (oldIsLogin != newIsLogin)
            {
                // 登录状态发生变化，更新 IsLogin 属性
                IsLogin = newIsLogin;

                NLogHelper.LogInfo(
                    $"设备状态变化：{newDeviceModel.Sn}，登录状态从 {oldDeviceModel?.Status} 变为 {newDeviceModel.Status}，IsLogin={IsLogin}");
            }
        }

        /// <summary>
        /// The message carries the serial in Data and the new auto-login state as a bool in
        /// OldData, and any other shape or serial is ignored. While auto-login runs, IsLogin is
        /// forced false. When it ends, IsLogin turns true only if the device is Online and
        /// otherwise keeps its current value.
        /// </summary>
        private void OnDeviceAutoLoginStatusChanged(object? sender, MessageEventArgs e)
        {
            if (e.Data is not string sn)
            {
                return;
            }

            if (_treeDeviceItemModel == null || !_treeDeviceItemModel.DeviceModel.Sn.Equals(sn))
            {
                return;
            }

            if (e.OldData is not bool newAutoLoginStatus)
            {
                return;
            }

            IsAutoLogining = newAutoLoginStatus;

            if (newAutoLoginStatus)
            {
                IsLogin = false;
                return;
            }

            if (_treeDeviceItemModel.DeviceModel.Status == brireria.Core.Device.Model.Device.DeviceStatus.Online)
            {
                IsLogin = true;
            }
        }
        public bool ProgramBtnCheck
        {
            get { return _programBtnCheck; }
            set { SetProperty(ref _programBtnCheck, value); }
        }
        public bool ScheduleBtnCheck
        {
            get { return _scheduleBtnCheck; }
            set { SetProperty(ref _scheduleBtnCheck, value); }
        }
        public bool MonitoringBtnCheck
        {
            get { return _monitoringBtnCheck; }
            set { SetProperty(ref _monitoringBtnCheck, value); }
        }
        public bool ControlBtnCheck
        {
            get { return _controlBtnCheck; }
            set { SetProperty(ref _controlBtnCheck, value); }
        }
        public bool SettingsBtnCheck
        {
            get { return _settingsBtnCheck; }
            set { SetProperty(ref _settingsBtnCheck, value); }
        }

        public bool ProtocolDebuggingCheck
        {
            get => _protocolDebuggingCheck;
            set => SetProperty(ref _protocolDebuggingCheck, value);
        }
        /// <summary>
        /// OnTreeItemSelectChanged sets this provisionally to true and recomputes it after the page
        /// is built, so bindings may briefly see true.
        /// </summary>
        public bool IsLogin
        {
            get => _isLogin;
            set => SetProperty(ref _isLogin, value);
        }
        public bool IsDeviceOffline
        {
            get => _isDeviceOffline;
            set => SetProperty(ref _isDeviceOffline, value);
        }
        public bool IsDeviceRestart
        {
            get => _isDeviceRestart;
            set => SetProperty(ref _isDeviceRestart, value);
        }
        public bool IsAutoLogining
        {
            get => _isAutoLogining;
            set => SetProperty(ref _isAutoLogining, value);
        }

        /// <summary>
        /// 加载UC终端管理页面命令
        /// </summary>
        public ICommand UCTerminalManage
        {
            get
            {
                return new DelegateCommand<object>(async (res) =>
                {
                    await OnScreenShot();
                    OnUCTerminalManage(res);
                }, _ => true);
            }
        }
        /// <summary>
        /// Tracks the click, then passes the pending device-type-change flag and resets it. Only
        /// the first program or protocol-debugging click after a type change forces a clearing
        /// reload.
        /// </summary>
        private void OnUCTerminalManage(object obj)
        {
            TrackingPointManager.Instance.TryTrackDeviceTabClick(TrackingPointDeviceTabClickOperationType.Program, () => BuildCurrentDeviceTabClickProperties(TrackingPointDeviceTabClickOperationType.Program));

            SetProgramPageToUcTerminal(_isChangedDeviceType);
            _isChangedDeviceType = false;

        }

        /// <summary>
        /// 切换到终端管理（节目）页。
        /// VM 状态即刻提交（让 header 同步反馈选中），页面 Activate 推到下一轮 UI 消息泵（不阻塞 header 渲染）。
        /// </summary>
        private void SetProgramPageToUcTerminal(bool isChangedDeviceType)
        {
            // PrepareProgramPageShell switches tab state and the page synchronously, and device
            // activation is posted for later. With no device selected yet, the page is shown but
            // never activated.
            var snForLog = _treeDeviceItemModel?.SN ?? "-";
            var viewModel = PrepareProgramPageShell(useJtProgram: false, caller: nameof(SetProgramPageToUcTerminal));
            if (viewModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline.SetProgramPage sn={snForLog} isChangedDeviceType={isChangedDeviceType} outcome=nullPage");
                return;
            }

            if (_treeDeviceItemModel != null)
                DeferActivateProgramPage(viewModel, _treeDeviceItemModel, isChangedDeviceType, nameof(SetProgramPageToUcTerminal));

            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline.SetProgramPage sn={snForLog} isChangedDeviceType={isChangedDeviceType} outcome=ok");
        }


        /// <summary>
        /// 加载UC定时管理页面命令
        /// </summary>
        public ICommand ScheduleManage
        {
            get
            {
                return new DelegateCommand<object>(async (res) =>
                {
                    var snTab = _treeDeviceItemModel?.SN ?? "-";
                    NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] ScreenOnline ScheduleManage cmd begin sn={snTab} hadScreenShotTask={_screenShotTask != null}");
                    await OnScreenShot();
                    NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnline ScheduleManage after OnScreenShot sn=" + snTab);
                    OnScheduleManage(res);
                    NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnline ScheduleManage cmd end sn=" + snTab);
                }, _ => true);
            }
        }
        /// <summary>
        /// Devices that support protocol debugging are sent to the protocol-debugging page instead
        /// of a schedule page. That redirect passes isChangedDeviceType false and leaves
        /// _isChangedDeviceType set for a later click.
        /// </summary>
        private void OnScheduleManage(object obj)
        {
            TrackingPointManager.Instance.TryTrackDeviceTabClick(TrackingPointDeviceTabClickOperationType.Schedule, () => BuildCurrentDeviceTabClickProperties(TrackingPointDeviceTabClickOperationType.Schedule));

            if (_treeDeviceItemModel != null && _treeDeviceItemModel.DeviceModel.GetIsSupportProtocolDebugging())
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    "[PerfTiming] ScreenOnline OnScheduleManage redirect to ProtocolDebugging sn=" + _treeDeviceItemModel.SN + " (JT device has no Schedule page)");
                SetProgramProtocolDebugging(isChangedDeviceType: false);
                return;
            }

            SetSchedulePage(nameof(OnScheduleManage));
        }

        /// <summary>
        /// 切换到定时管理页面：提交按钮状态，加载页面并设置其 DataContext。
        /// </summary>
        private void SetSchedulePage(string caller)
        {
            var snForLog = _treeDeviceItemModel?.SN ?? "-";
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetSchedulePage begin caller={caller} sn={snForLog} scheduleEditWarm={ScheduleEdit.IsInstanceCreated}");

            ProgramBtnCheck = false;
            ScheduleBtnCheck = true;
            SettingsBtnCheck = false;
            MonitoringBtnCheck = false;
            ProtocolDebuggingCheck = false;
            RealTimeDebuggingCheck = false;
            // The == true comparison turns a null device into false, so with nothing selected the
            // protocol-debugging button is hidden.
            IsShowProtocolDebugging = _treeDeviceItemModel?.DeviceModel.GetIsSupportProtocolDebugging() == true;
            IsDeviceRestart = false;
            PagePath = SCHEDULE_PAGE_VIEW_PATH;

            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetSchedulePage GetPage SchedulePage begin caller={caller} sn={snForLog}");
            var page = _wpfPageHelper.GetPage(SCHEDULE_PAGE_VIEW_PATH);
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetSchedulePage GetPage SchedulePage end caller={caller} sn={snForLog} ok={page != null}");

            if (page == null)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline SetSchedulePage end caller={caller} sn={snForLog} outcome=nullPage");
                return;
            }

            if (page is SchedulePage schedulePage)
            {
                if (schedulePage.DataContext is SchedulePageViewModel reuseViewModel)
                {
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenOnline SetSchedulePage ScheduleEdit.Instance branch=reuseVm assign begin caller={caller} sn={snForLog} warmBefore={ScheduleEdit.IsInstanceCreated}");
                    // Only the reuse branch assigns ScheduleEdit.Instance as the edit control; the
                    // new view model is left with whatever its constructor sets.
                    reuseViewModel.ScheduleEditControl = ScheduleEdit.Instance;
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenOnline SetSchedulePage ScheduleEdit.Instance branch=reuseVm assign end caller={caller} sn={snForLog}");
                    reuseViewModel.SetAction(ShowLogin);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenOnline SetSchedulePage new SchedulePageViewModel begin caller={caller} sn={snForLog} scheduleEditWarm={ScheduleEdit.IsInstanceCreated}");
                    var reloadViewModel = new SchedulePageViewModel();
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenOnline SetSchedulePage new SchedulePageViewModel end caller={caller} sn={snForLog}");
                    schedulePage.DataContext = reloadViewModel;
                    reloadViewModel.SetAction(ShowLogin);
                }
                ScheduleEdit.Instance.SkipProgramPage = () => SetProgramPageToUcTerminal(false);
                // 批量发布窗口关闭时弹出任务中心的发布任务
                var scheduleEditViewModel = (ScheduleEditViewModel)ScheduleEdit.Instance.DataContext;
                scheduleEditViewModel.PopupPublishAction = () => scheduleEditViewModel.OnPublishingTaskCenterClick(null);
            }

            // Any non-null page is shown, even one that is not a SchedulePage, in which case none
            // of the wiring above ran.
            UpdatePage(page);
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetSchedulePage end caller={caller} sn={snForLog}");
        }

        /// <summary>
        /// 加载UC设置页面命令
        /// </summary>
        public ICommand UCSettings
        {
            get
            {
                return new DelegateCommand<object>(OnUCSettings, _ => true);
            }
        }
        /// <summary>
        /// Bound straight to the command, so it neither waits for a hover capture nor records
        /// tracking, and it leaves IsShowProtocolDebugging as it was.
        /// </summary>
        private void OnUCSettings(object obj)
        {
            NLogHelper.LogDebug("切换到设置页面");
            ProgramBtnCheck = false;
            ScheduleBtnCheck = false;
            SettingsBtnCheck = true;
            MonitoringBtnCheck = false;
            ProtocolDebuggingCheck = false;
            RealTimeDebuggingCheck = false;
            IsDeviceRestart = false;
            PagePath = SETTINGS_VIEW_PATH;
            // Unlike the other switches, the result goes to UpdatePage without a null check.
            var page = _wpfPageHelper.GetPage(SETTINGS_VIEW_PATH);
            UpdatePage(page);

        }

        /// <summary>
        /// 是否显示定制设备的终端控制
        /// </summary>
        public bool IsShowProtocolDebugging
        {
            get => _isShowProtocolDebugging;
            set => SetProperty(ref _isShowProtocolDebugging, value);
        }

        /// <summary>
        /// 点击定制项目的终端控制按钮
        /// </summary>
        public ICommand ProtocolDebuggingCommand
        {
            get
            {
                return new DelegateCommand<object>(async (res) =>
                {
                    await OnScreenShot();
                    OnProtocolDebugging();

                }, _ => true);
            }
        }
        /// <summary>
        /// Same consumption of _isChangedDeviceType as OnUCTerminalManage, but it targets the Jt
        /// program view model.
        /// </summary>
        private void OnProtocolDebugging()
        {
            TrackingPointManager.Instance.TryTrackDeviceTabClick(TrackingPointDeviceTabClickOperationType.ProtocolDebugging, () => BuildCurrentDeviceTabClickProperties(TrackingPointDeviceTabClickOperationType.ProtocolDebugging));

            SetProgramProtocolDebugging(_isChangedDeviceType);
            _isChangedDeviceType = false;
        }

        /// <summary>
        /// Swaps the shared ProgramPage to the Jt view model and posts its activation for the
        /// selected device. Nothing is activated when the page cannot be loaded or no device is
        /// selected.
        /// </summary>
        private void SetProgramProtocolDebugging(bool isChangedDeviceType)
        {
            var viewModel = PrepareProgramPageShell(useJtProgram: true, caller: nameof(SetProgramProtocolDebugging));
            if (viewModel == null) return;
            NLogHelper.LogInfo($"ScreenOnlinePageViewModel SetProgramProtocolDebugging isChangedDeviceType={isChangedDeviceType}");
            if (_treeDeviceItemModel != null)
            {
                DeferActivateProgramPage(viewModel, _treeDeviceItemModel, isChangedDeviceType, nameof(SetProgramProtocolDebugging));
            }
        }

        /// <summary>
        /// 鼠标悬停时调用的截图方法（带防抖）
        /// </summary>
        public void TakeScreenShotOnHover()
        {
            DateTime now = DateTime.Now;
            // 防抖检查：如果距离上次截图不到2秒，不执行
            if ((now - _lastScreenShotTime).TotalMilliseconds < ScreenShotThrottleMs)
            {
                return;
            }
            _lastScreenShotTime = now;
            _screenShotTask = DoScreenShotAsync();
        }

        /// <summary>
        /// 点击按钮前的截图方法，会等待截图完成
        /// </summary>
        private async Task OnScreenShot()
        {
            if (_screenShotTask != null)
            {
                try
                {
                    await _screenShotTask;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("OnScreenShot 截图任务异常", ex);
                }
            }
        }

        /// <summary>
        /// 执行截图的私有方法
        /// </summary>
        private async Task DoScreenShotAsync()
        {
            try
            {
                // 获取节目页的 ViewModel 并调用截图方法
                if (_currentPage is ProgramPage programPage)
                {
                    if (programPage.DataContext is ProgramPageViewModel viewModel)
                    {
                        await viewModel.OnScreenShot();
                    }
                }
            }
            finally
            {
                _screenShotTask = null;
            }
        }

        /// <summary>
        /// 实时调试
        /// </summary>
        private bool _realTimeDebuggingCheck;
        /// <summary>
        /// Real-time debugging tab flag, kept by GetDeviceSelectionLandingPage on reselection only
        /// for devices that support protocol debugging.
        /// </summary>
        public bool RealTimeDebuggingCheck
        {
            get { return _realTimeDebuggingCheck; }
            set { SetProperty(ref _realTimeDebuggingCheck, value); }
        }
        public ICommand RealTimeDebuggingCommand
        {
            get
            {
                return new DelegateCommand<object>(async (res) =>
                {
                    await OnScreenShot();
                    OnRealTimeDebugging(res);
                }, _ => true);
            }
        }
        /// <summary>
        /// Tracks the click and sets the flags. An Offline device gets the offline page instead.
        /// Otherwise an already built DebugPage is reused: it is shown first and then InitDebugPage
        /// runs on its view model. If none exists yet, one is created under the same key.
        /// </summary>
        private void OnRealTimeDebugging(object obj)
        {
            TrackingPointManager.Instance.TryTrackDeviceTabClick(TrackingPointDeviceTabClickOperationType.RealTimeDebugging, () => BuildCurrentDeviceTabClickProperties(TrackingPointDeviceTabClickOperationType.RealTimeDebugging));

            ProgramBtnCheck = false;
            ScheduleBtnCheck = false;
            SettingsBtnCheck = false;
            MonitoringBtnCheck = false;
            ProtocolDebuggingCheck = false;
            RealTimeDebuggingCheck = true;
            IsDeviceRestart = false;

            if (_treeDeviceItemModel != null && _treeDeviceItemModel.DeviceModel.Status == CoreDeviceOnlineStatus.Offline)
            {
                PagePath = "/UI.Device;component/View/ScreenOfflinePage.xaml";
                var offlinePage1 = _wpfPageHelper.GetPage(PagePath, "ScreenOfflinePage");
                if (offlinePage1 == null)
                {
                    return;
                }
                UpdatePage(offlinePage1);
                return;
            }
            PagePath = REALTIME_DEBUGGING_VIEW_PATH;
            // The cache key is the quoted text, and it must match the second argument of the
            // GetPage call below for the reuse branch to find the created page.
            if(_wpfPageHelper.GetPageNoCreate("REALTIME_DEBUGGING_VIEW_PATH", out Page? page))
            {
                if (page is DebugPage debugPage)
                {
                    // Hard cast: the debug page's DataContext must be a DebugPageViewMode.
                    var viewModel = (DebugPageViewMode)debugPage.DataContext;
                    UpdatePage(debugPage);
                    viewModel.InitDebugPage();
                    return;
                }
            }

            var offlinePage2 = _wpfPageHelper.GetPage(REALTIME_DEBUGGING_VIEW_PATH, "REALTIME_DEBUGGING_VIEW_PATH");
            if (offlinePage2 == null)
            {
                return;
            }
            UpdatePage(offlinePage2);
        }

        private string? _pagePath;
        /// <summary>
        /// Last requested page URI. OnTreeDeviceItemLogined compares it with the offline page path
        /// to decide whether to rebuild the monitoring or real-time page.
        /// </summary>
        public string PagePath
        {
            get { return _pagePath; }
            set { SetProperty(ref _pagePath, value); }
        }
        /// <summary>
        /// Unloads the outgoing program or schedule view model only when a different page object is
        /// coming in. Swapping view models inside the same ProgramPage is handled separately in
        /// PrepareProgramPageShell.
        /// </summary>
        private void CleanupCurrentPageBeforeSwitch(Page nextPage)
        {
            if (ReferenceEquals(_currentPage, nextPage))
            {
                return;
            }

            // 离开页面时确保上一个页面的资源被正确释放
            if (_currentPage is ProgramPage programPage && programPage.DataContext is ProgramPageViewModel viewModel)
            {
                viewModel.OnUnLoad();
            }

            // 离开定时管理页时同样卸载其 ViewModel
            if (_currentPage is SchedulePage schedulePage && schedulePage.DataContext is SchedulePageViewModel scheduleViewModel)
            {
                scheduleViewModel.OnUnLoad();
            }
        }

        /// <summary>
        /// 切换设备时释放定时管理资源：优先释放已缓存的定时管理页面 ViewModel 的设备资源，
        /// 否则释放已创建的 ScheduleEdit 实例的资源。
        /// </summary>
        private void ReleaseScheduleResourcesOnDeviceSwitch()
        {
            if (_wpfPageHelper.GetPage(SCHEDULE_PAGE_VIEW_PATH, "") is SchedulePage cachedPage
                && cachedPage.DataContext is SchedulePageViewModel cachedViewModel)
            {
                cachedViewModel.ReleaseDeviceResources();
                return;
            }

            // 兜底：ScheduleEdit.Instance 已创建时显式释放资源，防止旧设备的状态复用到新设备
            if (ScheduleEdit.IsInstanceCreated
                && ScheduleEdit.Instance.DataContext is ScheduleEditViewModel orphanEditVM)
            {
                orphanEditVM.ReleaseResources();
            }
        }

        /// <summary>
        /// Cleanup must run before _currentPage is overwritten because it reads the outgoing page.
        /// The page is then handed to _refresh, and the right-page-ready timing mark is recorded in
        /// UTC only when a device serial is known.
        /// </summary>
        private void UpdatePage(Page page)
        {
            CleanupCurrentPageBeforeSwitch(page);
            _currentPage = page;
            _refresh(page);

            // 事件 ①：右侧页面就绪
            var currentSn = _treeDeviceItemModel?.SN;
            if (!string.IsNullOrEmpty(currentSn))
            {
                var pageTypeName = page?.GetType().Name ?? "NullPage";
                var log = DeviceSelectionTimingTracker.Instance.MarkRightPageReady(currentSn, pageTypeName, DateTime.UtcNow);
                if (log != null)
                {
                    NLogHelper.LogInfo(LogModuleType.UI, log.ToMessage());
                }
            }

            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenOnline.UpdatePage pageType=" + (page?.GetType().Name ?? "null"));
        }

        /// <summary>
        /// Writes the tab flags first: useJtProgram true selects the protocol-debugging tab and
        /// shows its button, false selects the program tab and hides it. It then loads the shared
        /// ProgramPage and attaches the matching view model. If the page is not a ProgramPage, it
        /// returns null with the flags already changed. The view model is returned so the caller
        /// can post device activation.
        /// </summary>
        private ProgramPageViewModel? PrepareProgramPageShell(bool useJtProgram, string caller)
        {
            ProgramBtnCheck = !useJtProgram;
            ScheduleBtnCheck = false;
            SettingsBtnCheck = false;
            MonitoringBtnCheck = false;
            ProtocolDebuggingCheck = useJtProgram;
            RealTimeDebuggingCheck = false;
            IsDeviceRestart = false;
            IsShowProtocolDebugging = useJtProgram;
            PagePath = PROGRAM_PAGE_VIEW_PATH;

            var page = _wpfPageHelper.GetPage(PROGRAM_PAGE_VIEW_PATH);
            if (page is not ProgramPage programPage)
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] ScreenOnline.PrepareProgramPageShell caller={caller} useJt={useJtProgram} outcome=nullPage");
                return null;
            }

            // JT 进入 / 切回节目页时先同步刷新界面
            var viewModel = useJtProgram
                ? GetJtProgramPageViewModel()
                : GetTbProgramPageViewModel();
            // UpdatePage below skips cleanup when the ProgramPage is already current, so this is
            // where the outgoing view model is unloaded. For example, going from the program tab
            // to protocol debugging unloads the Tb view model before the Jt one is attached.
            if (programPage.DataContext is ProgramPageViewModel currentViewModel
                && !ReferenceEquals(currentViewModel, viewModel))
            {
                currentViewModel.OnUnLoad();
            }
            programPage.DataContext = viewModel;
            // Gives the program page ShowLogin as its action.
            viewModel.SetAction(ShowLogin);
            // Only the Jt view model refreshes its UI synchronously before the page is shown.
            if (useJtProgram)
            {
                viewModel.UpdateUI();
            }

            UpdatePage(programPage);
            NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] ScreenOnline.PrepareProgramPageShell caller={caller} useJt={useJtProgram} outcome=ok");
            return viewModel;
        }

        /// <summary>
        /// 节目页激活：换设备或设备类型变化时清空后重新加载；
        /// 同一设备再次激活时不清空，避免节目列表被退回占位态。
        /// </summary>
        private void DeferActivateProgramPage(ProgramPageViewModel viewModel, TreeDeviceItemModel treeDeviceItemModel, bool isChangedDeviceType, string caller)
        {
            var shouldClear = isChangedDeviceType
                || !string.Equals(_lastProgramPageActivatedSn, treeDeviceItemModel.SN, StringComparison.Ordinal);
            _lastProgramPageActivatedSn = treeDeviceItemModel.SN;
            DeferProgramPageLoad(viewModel, treeDeviceItemModel, shouldClear, caller);
        }

        /// <summary>
        /// Posts ActivateDevice with UiRealtimeHint priority so header state can render first. The
        /// view model, device and clear flag are captured at post time, so each selection's post
        /// activates the device it was made for.
        /// </summary>
        private void DeferProgramPageLoad(ProgramPageViewModel viewModel, TreeDeviceItemModel treeDeviceItemModel, bool clear, string caller)
        {
            UiDispatcherProvider.Post(() =>
            {
                NLogHelper.LogInfo(LogModuleType.UI, $"[PerfTiming] ScreenOnline.DeferProgramPageLoad caller={caller} sn={treeDeviceItemModel.SN} clear={clear} action=ActivateDevice");
                viewModel.ActivateDevice(treeDeviceItemModel, clear);
            }, UiDispatchPriority.UiRealtimeHint);
        }

        /// <summary>
        /// 切换设备监控页
        /// </summary>
        public ICommand MonitoringManage
        {
            get
            {
                return new DelegateCommand<object>(async (res) =>
                {
                    await OnScreenShot();
                    OnMonitoringManage(res);
                }, _ => true);
            }
        }
        /// <summary>
        /// Tracks the click and switches to the monitoring page for the current selection.
        /// </summary>
        private void OnMonitoringManage(object obj)
        {
            TrackingPointManager.Instance.TryTrackDeviceTabClick(TrackingPointDeviceTabClickOperationType.Monitoring, () => BuildCurrentDeviceTabClickProperties(TrackingPointDeviceTabClickOperationType.Monitoring));

            SetMonitoringPage(nameof(OnMonitoringManage));
        }

        /// <summary>
        /// Sets the monitoring flags, then branches. A group selection shows group monitoring with
        /// fixed status flags and drops the per-device status subscription. A single device
        /// refreshes restart and auto-login state and shows the offline page when Offline,
        /// otherwise the monitoring page.
        /// </summary>
        private void SetMonitoringPage(string caller)
        {
            var snForLog = _treeDeviceItemModel?.SN ?? "-";
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetMonitoringPage begin caller={caller} sn={snForLog}");

            ProgramBtnCheck = false;
            ScheduleBtnCheck = false;
            SettingsBtnCheck = false;
            MonitoringBtnCheck = true;
            ProtocolDebuggingCheck = false;
            RealTimeDebuggingCheck = false;
            IsShowProtocolDebugging = _treeDeviceItemModel?.DeviceModel.GetIsSupportProtocolDebugging() == true;

            if (_isGroupSelected)
            {
                // 分组没有登录、离线与重启状态，也不跟随原来那台设备的状态
                IsShowProtocolDebugging = false;
                IsLogin = true;
                IsDeviceOffline = false;
                IsDeviceRestart = false;
                // Without this, status messages for the previously selected device would keep
                // changing IsLogin while a group is shown. The next device selection subscribes
                // again because the recorded type is now null.
                UnsubscribeSelectedDeviceStatusMessage();
                PagePath = GROUP_MONITORINGPAGE_VIEW_PATH;
                var groupPage = _wpfPageHelper.GetPage(GROUP_MONITORINGPAGE_VIEW_PATH);
                if (groupPage != null)
                {
                    UpdatePage(groupPage);
                }

                return;
            }

            // Restart state is read from DeviceManager by serial, and it is false when no device
            // is selected.
            UpdateDeviceRestartStatus();

            // 检查设备是否正在自动登录
            if (_treeDeviceItemModel != null)
            {
                IsAutoLogining = DeviceListService.Instance.CheckDeviceIsAutoLoginingAndCallback(_treeDeviceItemModel.SN, success =>
                {
                    // 登录结果回调 OnTreeDeviceItemLogined
                }, "loginPage");
            }

            // If the offline page cannot be loaded, the method returns with the flags already
            // switched and the previous page still shown.
            if (_treeDeviceItemModel != null && _treeDeviceItemModel.DeviceModel.Status == CoreDeviceOnlineStatus.Offline)
            {
                PagePath = "/UI.Device;component/View/ScreenOfflinePage.xaml";
                var offlinePage1 = _wpfPageHelper.GetPage(PagePath, "ScreenOfflinePage");
                if (offlinePage1 == null)
                {
                    return;
                }

                UpdatePage(offlinePage1);
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline SetMonitoringPage end caller={caller} sn={snForLog} outcome=offlinePage");
                return;
            }
            PagePath = MONITORINGPAGE_VIEW_PATH;
            var page = _wpfPageHelper.GetPage(MONITORINGPAGE_VIEW_PATH);
            if (page == null)
            {
                return;
            }

            UpdatePage(page);
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetMonitoringPage end caller={caller} sn={snForLog} outcome=ok");
        }

        /// <summary>
        /// Shared by selection, login and status-change paths, and it matches OnRealTimeDebugging
        /// except that it also sets IsShowProtocolDebugging and logs the outcome. An Offline device
        /// gets the offline page. Otherwise an existing DebugPage is reused and re-initialised
        /// after being shown, or a new one is created under the same key.
        /// </summary>
        private void SetRealTimeDebuggingPage(string caller)
        {
            var snForLog = _treeDeviceItemModel?.SN ?? "-";
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetRealTimeDebuggingPage begin caller={caller} sn={snForLog}");

            ProgramBtnCheck = false;
            ScheduleBtnCheck = false;
            SettingsBtnCheck = false;
            MonitoringBtnCheck = false;
            ProtocolDebuggingCheck = false;
            RealTimeDebuggingCheck = true;
            IsDeviceRestart = false;
            IsShowProtocolDebugging = _treeDeviceItemModel?.DeviceModel.GetIsSupportProtocolDebugging() == true;

            if (_treeDeviceItemModel != null && _treeDeviceItemModel.DeviceModel.Status == CoreDeviceOnlineStatus.Offline)
            {
                PagePath = "/UI.Device;component/View/ScreenOfflinePage.xaml";
                var offlinePage1 = _wpfPageHelper.GetPage(PagePath, "ScreenOfflinePage");
                if (offlinePage1 == null)
                {
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenOnline SetRealTimeDebuggingPage end caller={caller} sn={snForLog} outcome=offlinePageNull");
                    return;
                }

                UpdatePage(offlinePage1);
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline SetRealTimeDebuggingPage end caller={caller} sn={snForLog} outcome=offlinePage");
                return;
            }
            PagePath = REALTIME_DEBUGGING_VIEW_PATH;
            if (_wpfPageHelper.GetPageNoCreate("REALTIME_DEBUGGING_VIEW_PATH", out Page? page))
            {
                if (page is DebugPage debugPage)
                {
                    var viewModel = (DebugPageViewMode)debugPage.DataContext;
                    UpdatePage(debugPage);
                    viewModel.InitDebugPage();
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenOnline SetRealTimeDebuggingPage end caller={caller} sn={snForLog} outcome=ok");
                    return;
                }
            }

            var offlinePage2 = _wpfPageHelper.GetPage(REALTIME_DEBUGGING_VIEW_PATH, "REALTIME_DEBUGGING_VIEW_PATH");
            if (offlinePage2 != null)
            {
                UpdatePage(offlinePage2);
            }
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline SetRealTimeDebuggingPage end caller={caller} sn={snForLog} outcome=ok");
        }

        /// <summary>
        /// Page that OnTreeItemSelectChanged lands on after a device selection.
        /// </summary>
        private enum DeviceSelectionLandingPage
        {
            Program,
            ProtocolDebugging,
            Schedule,
            Monitoring,
            RealTimeDebugging
        }

        /// <summary>
        /// Monitoring always persists across selections. Real-time persists only for
        /// protocol-debugging devices. Schedule (non-JT), protocol debugging (JT) and program
        /// (non-JT) persist only when the type did not change, and otherwise the type default
        /// applies. For example, with the schedule tab open, moving to a JT device gives
        /// ProtocolDebugging. With real-time open, moving to a non-JT device of the same type falls
        /// through every check to Program. A settings tab is never kept.
        /// </summary>
        private DeviceSelectionLandingPage GetDeviceSelectionLandingPage(bool isDeviceTypeChanged, bool isCurrentDeviceJt)
        {
            if (MonitoringBtnCheck)
            {
                return DeviceSelectionLandingPage.Monitoring;
            }

            if (RealTimeDebuggingCheck && isCurrentDeviceJt)
            {
                return DeviceSelectionLandingPage.RealTimeDebugging;
            }

            if (!isDeviceTypeChanged)
            {
                if (ScheduleBtnCheck && !isCurrentDeviceJt)
                {
                    return DeviceSelectionLandingPage.Schedule;
                }

                if (ProtocolDebuggingCheck && isCurrentDeviceJt)
                {
                    return DeviceSelectionLandingPage.ProtocolDebugging;
                }

                if (ProgramBtnCheck && !isCurrentDeviceJt)
                {
                    return DeviceSelectionLandingPage.Program;
                }
            }

            return isCurrentDeviceJt
                ? DeviceSelectionLandingPage.ProtocolDebugging
                : DeviceSelectionLandingPage.Program;
        }
        /// <summary>
        /// A login for another serial goes to the base. For the selected device it copies the model
        /// status onto the tree item, refreshes the status flags, and rebuilds the monitoring or
        /// real-time page only when the offline page is showing, without running a full
        /// reselection.
        /// </summary>
        protected override void OnTreeDeviceItemLogined(TreeDeviceItemModel treeDeviceItemModel, CoreDeviceOnlineStatus oldDeviceStatus)
        {
            if (treeDeviceItemModel == null)
            {
                return;
            }

            if (!string.Equals(treeDeviceItemModel.SN, _treeDeviceItemModel?.SN, StringComparison.Ordinal))
            {
                base.OnTreeDeviceItemLogined(treeDeviceItemModel, oldDeviceStatus);
                return;
            }

            // 当前设备登录完成时（包括自动登录成功）同步状态
            var deviceStatus = treeDeviceItemModel.DeviceModel.Status;

            // Copies DeviceModel.Status onto the tree item's own Status, which
            // OnTreeDeviceItemLogout reads later.
            treeDeviceItemModel.Status = deviceStatus; // 同步状态

            _lastDeviceStatus = deviceStatus;

            IsLogin = deviceStatus == DeviceStatus.Online;
            IsDeviceOffline = deviceStatus == DeviceStatus.Offline;
            IsAutoLogining = DeviceListService.Instance.IsDeviceAutoLogining(treeDeviceItemModel.SN);

            // 登录完成后，如果当前显示的是离线页面（PagePath 是 ScreenOfflinePage），需要刷新为正常页面
            if (PagePath == "/UI.Device;component/View/ScreenOfflinePage.xaml")
            {
                // The rebuild checks the status again, so a device that is still Offline gets the
                // offline page back.
                if (MonitoringBtnCheck)
                {
                    SetMonitoringPage(nameof(OnTreeDeviceItemLogined));
                }
                else if (RealTimeDebuggingCheck)
                {
                    SetRealTimeDebuggingPage(nameof(OnTreeDeviceItemLogined));
                }
            }

            // 同设备同 IP 的登录完成只刷新状态、离线页与自动登录标志，避免重建右侧页面。
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline loginStatusUpdate sn={treeDeviceItemModel.SN} oldStatus={oldDeviceStatus} newStatus={deviceStatus} skipFullSelection=true");
        }

        /// <summary>
        /// The group flag is set before the type check so that SetMonitoringPage can show group
        /// monitoring. Non-device items and group devices return without touching
        /// _treeDeviceItemModel, and devices with IpEmpty or IpError get an IP page instead.
        /// Otherwise it records the type change, switches the selection and its subscriptions,
        /// lands on a page, and finally recomputes the status flags.
        /// </summary>
        protected override  void OnTreeItemSelectChanged(TreeItemModel? model)
        {
            _isGroupSelected = model?.IsGroup == true;
            if (model is not TreeDeviceItemModel treeDeviceItemModel)
            {
                // 监控页打开时选中分组：显示分组监控
                if (_isGroupSelected && MonitoringBtnCheck)
                {
                    SetMonitoringPage(nameof(OnTreeItemSelectChanged));
                    return;
                }

                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline OnTreeItemSelectChanged skip reason=notTreeDevice type={model?.GetType().Name ?? "null"}");
                return;
            }
            if (treeDeviceItemModel.IsGroup)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline OnTreeItemSelectChanged skip reason=isGroup sn={treeDeviceItemModel.SN}");
                return;
            }

            if (treeDeviceItemModel.Status == CoreDeviceOnlineStatus.IpEmpty ||
                    treeDeviceItemModel.Status == CoreDeviceOnlineStatus.IpError)
            {
                NLogHelper.LogInfo(LogModuleType.UI,
                    $"[PerfTiming] ScreenOnline OnTreeItemSelectChanged skip reason=ipGate status={treeDeviceItemModel.Status} sn={treeDeviceItemModel.SN}");
                ShowStaticIpPage(treeDeviceItemModel.Status);
                return;
            }

            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline OnTreeItemSelectChanged begin sn={treeDeviceItemModel.SN} status={treeDeviceItemModel.DeviceModel.Status} PagePath={PagePath ?? "-"} ProgramBtn={ProgramBtnCheck} ScheduleBtn={ScheduleBtnCheck} MonitorBtn={MonitoringBtnCheck} ProtocolBtn={ProtocolDebuggingCheck} RtDebugBtn={RealTimeDebuggingCheck} isJtDevice={treeDeviceItemModel.DeviceModel.GetIsSupportProtocolDebugging()}");

            if (MonitoringBtnCheck)
            {
                // Restart state is computed from the incoming model before _treeDeviceItemModel is
                // replaced, and only while the monitoring tab is open.
                var action = DeviceManager.Instance.GetDeviceAction(model.SN);
                IsDeviceRestart = action != DeviceAction.Unknown && action != DeviceAction.normal;
            }
            else
            {
                IsDeviceRestart = false;
            }

            IsLogin = true;

            // No previous device means no type change. For example, going from a JT device to a
            // non-JT one sets the flag true, which both the landing choice and the later program
            // activation use.
            bool isDeviceTypeChanged = _treeDeviceItemModel != null
                && _treeDeviceItemModel.DeviceModel.GetIsSupportProtocolDebugging() != treeDeviceItemModel.DeviceModel.GetIsSupportProtocolDebugging();
            _isChangedDeviceType = isDeviceTypeChanged;
            var previousSn = _treeDeviceItemModel?.SN;
            _treeDeviceItemModel = treeDeviceItemModel;
            // Schedule resources are released only when the serial really changes and the schedule
            // page is not the one showing.
            if (!string.Equals(previousSn, treeDeviceItemModel.SN, StringComparison.Ordinal)
                && _currentPage is not SchedulePage)
            {
                ReleaseScheduleResourcesOnDeviceSwitch();
            }
            // Subscribes before the page is built so that status messages for the new serial are
            // handled from here on.
            SubscribeSelectedDeviceStatusMessage(treeDeviceItemModel.SN);

            // Registers OnDeviceActionChanged with DeviceManager, and that callback itself ignores
            // serials other than the selected one.
            DeviceManager.Instance.UpdateDeviceActionChangeListener(OnDeviceActionChanged);

            var isCurrentDeviceJt = treeDeviceItemModel.DeviceModel.GetIsSupportProtocolDebugging();
            var landingPage = GetDeviceSelectionLandingPage(isDeviceTypeChanged, isCurrentDeviceJt);
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline selectionLanding sn={treeDeviceItemModel.SN} landing={landingPage} isChangedDeviceType={isDeviceTypeChanged} isJtDevice={isCurrentDeviceJt}");

            switch (landingPage)
            {
                case DeviceSelectionLandingPage.Monitoring:
                    SetMonitoringPage(nameof(OnTreeItemSelectChanged));
                    break;
                case DeviceSelectionLandingPage.RealTimeDebugging:
                    SetRealTimeDebuggingPage(nameof(OnTreeItemSelectChanged));
                    break;
                case DeviceSelectionLandingPage.Schedule:
                    SetSchedulePage(nameof(OnTreeItemSelectChanged));
                    break;
                // Program and ProtocolDebugging both go here, and the landing value picks the Jt
                // or Tb view model for the shared program page.
                default:
                {
                    var useJtProgramPage = landingPage == DeviceSelectionLandingPage.ProtocolDebugging;
                    var viewModel = PrepareProgramPageShell(useJtProgramPage, nameof(OnTreeItemSelectChanged));
                    if (viewModel != null)
                    {
                        DeferActivateProgramPage(viewModel, treeDeviceItemModel, isDeviceTypeChanged, nameof(OnTreeItemSelectChanged));
                    }

                    break;
                }
            }

            // Replaces the provisional IsLogin set above with the model's real status once the
            // page is in place.
            IsLogin = treeDeviceItemModel.DeviceModel.Status == brireria.Core.Device.Model.Device.DeviceStatus.Online;
            IsDeviceOffline = treeDeviceItemModel.DeviceModel.Status == brireria.Core.Device.Model.Device.DeviceStatus.Offline;
            _lastDeviceStatus = treeDeviceItemModel.DeviceModel.Status;
            IsAutoLogining = DeviceListService.Instance.IsDeviceAutoLogining(_treeDeviceItemModel.SN);
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] ScreenOnline postSetup branch={landingPage} sn={treeDeviceItemModel.SN}");
        }

        /// <summary>
        /// 没有可用 IP 的设备不进入工作页：IP 未设置（设备原为静态 IP，等待自动分配）显示静态 IP 提示页，
        /// 设置 IP 失败显示设备原来的 IP 获取方式（IP 地址确认页）
        /// </summary>
        private void ShowStaticIpPage(CoreDeviceOnlineStatus status)
        {
            PagePath = status == CoreDeviceOnlineStatus.IPNotSet
                ? StaticIPPageService.Instance.GetStaticIPNoticePagePath()
                : StaticIPPageService.Instance.GetIPAddressConfirmPagePath();
            var page = _wpfPageHelper.GetPage(PagePath);
            if (page != null)
            {
                UpdatePage(page);
            }
        }

        /// <summary>
        /// 设备息屏操作变更回调
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="deviceAction"></param>
        private void OnDeviceActionChanged(string sn, DeviceAction deviceAction)
        {
            if (!string.Equals(sn, _treeDeviceItemModel?.SN, StringComparison.Ordinal))
            {
                return;
            }

            if (MonitoringBtnCheck)
            {
                // 关机或者重启时登录按钮不显示
                IsAutoLogining = DeviceListService.Instance.CheckDeviceIsAutoLoginingAndCallback(sn, success =>
                {
                    // 登录结果回调 OnTreeDeviceItemLogined
                }, "loginPage");
                IsDeviceRestart = deviceAction != DeviceAction.Unknown && deviceAction != DeviceAction.normal;
            }
            else
            {
                IsDeviceRestart = false;
                IsAutoLogining = false;
            }
        }

        /// <summary>
        /// Example: an action of normal or Unknown gives false, and any other DeviceAction gives
        /// true. No selection or an empty serial also gives false.
        /// </summary>
        private void UpdateDeviceRestartStatus()
        {
            if (_treeDeviceItemModel == null || string.IsNullOrEmpty(_treeDeviceItemModel.SN))
            {
                IsDeviceRestart = false;
                return;
            }
            var action = DeviceManager.Instance.GetDeviceAction(_treeDeviceItemModel.SN);
            IsDeviceRestart = action != DeviceAction.Unknown && action != DeviceAction.normal;
        }

        /// <summary>
        /// Only Offline to OnlineNotLogged or Online counts; any other pair, including
        /// OnlineNotLogged to Online, returns false.
        /// </summary>
        private static bool IsOfflineToOnlineStatus(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            // Only Offline to OnlineNotLogged or Online counts. OnlineNotLogged to Online does
            // not trigger a page switch.
            return oldStatus == DeviceStatus.Offline
                   && (newStatus == DeviceStatus.OnlineNotLogged || newStatus == DeviceStatus.Online);
        }
        /// <summary>
        /// Calls the base first, then takes the old status from _lastDeviceStatus and stores the
        /// new one. An ongoing auto-login forces IsLogin false. Page switching happens only on the
        /// monitoring or real-time tabs: Offline shows the offline page, and Offline to
        /// OnlineNotLogged or Online rebuilds the tab's page. For example, with monitoring open,
        /// Offline to OnlineNotLogged calls SetMonitoringPage, while OnlineNotLogged to Online
        /// changes only the flags.
        /// </summary>
        protected override void OnTreeDeviceItemStatusChanged(brireria.Core.Device.Model.Device.DeviceModel device)
        {
            base.OnTreeDeviceItemStatusChanged(device);
            // A null record, before any selection or login, falls back to default(DeviceStatus).
            var oldStatus = _lastDeviceStatus ?? default;

            // 更新最后一次的状态记录
            var newStatus = device.Status;
            _lastDeviceStatus = newStatus;

            IsDeviceOffline = device.Status == DeviceStatus.Offline;

            // 检查自动登录状态
            bool isAutoLogining = DeviceListService.Instance.CheckDeviceIsAutoLoginingAndCallback(device.Sn, success =>
            {
                // 登录结果回调 OnTreeDeviceItemLogined
            }, "loginPage");

            if (isAutoLogining)
            {
                IsLogin = false;
            }
            else
            {
                IsLogin = device.Status == DeviceStatus.Online;
            }

            // 根据设备在线/离线状态，自动切换监控页/实时调试面板
            // 只有在用户处于监控页或实时调试页才会触发自动切换
            if (MonitoringBtnCheck || RealTimeDebuggingCheck)
            {
                // 设备离线：只有当前用户处于监控页或实时调试页时才显示离线页面，遵循用户手动选择
                if (device.Status == DeviceStatus.Offline)
                {
                    PagePath = "/UI.Device;component/View/ScreenOfflinePage.xaml";
                    // If the offline page cannot be loaded, nothing else happens, because the
                    // online branch sits in the else.
                    var page = _wpfPageHelper.GetPage(PagePath, "ScreenOfflinePage");
                    if (page != null)
                    {
                        UpdatePage(page);
                        return;
                    }
                }
                // 设备从离线转为在线（OnlineNotLogged 或 Online）且用户处于监控页或实时调试页
                // 设备断开（设备突然断掉）再恢复（弹回来）后，自动切换到监控或实时调试页面
                else if (IsOfflineToOnlineStatus(oldStatus, newStatus))
                {
                    if (MonitoringBtnCheck)
                    {
                        SetMonitoringPage(nameof(OnTreeDeviceItemStatusChanged));
                        return;
                    }
                    else if (RealTimeDebuggingCheck)
                    {
                        SetRealTimeDebuggingPage(nameof(OnTreeDeviceItemStatusChanged));
                    }
                }
            }

            return;
        }
        protected override void OnTreeDeviceItemLogout(TreeDeviceItemModel? treeDeviceItemModel, CoreDeviceOnlineStatus oldDeviceStatus)
        {
            // A null item leaves both flags false, since a null status equals neither Online nor
            // Offline.
            IsLogin = treeDeviceItemModel?.Status == DeviceStatus.Online;
            IsDeviceOffline = treeDeviceItemModel?.Status == DeviceStatus.Offline;
            NLogHelper.LogWarn($"OnTreeDeviceItemLogout:{treeDeviceItemModel?.Name},treeDeviceItemModel?.Status = {treeDeviceItemModel?.Status}");
        }

        /// <summary>
        /// Handed to the program and schedule view models through SetAction. It returns when
        /// nothing is selected or a dialog from an earlier call is still visible. Offline opens the
        /// offline tip and OnlineNotLogged opens the login dialog for the serial; any other status
        /// opens nothing. The local variable named page shadows the field, so the login branch
        /// stores it through this.page.
        /// </summary>
        public void ShowLogin()
        {
            if (_treeDeviceItemModel == null)
            {
                return;
            }
            if (page != null && page.IsVisible)
            {
                return;
            }
            // Only Offline and OnlineNotLogged statuses open a dialog; other statuses return
            // without one.
            // ShowDialog blocks until the dialog closes.
            if (_treeDeviceItemModel.DeviceModel.Status == DeviceStatus.Offline)
            {
                page = new OfflineTipPage()
                {
                    Owner = Application.Current.MainWindow,
                };
                page.ShowDialog();
            }
            else if (_treeDeviceItemModel.DeviceModel.Status == DeviceStatus.OnlineNotLogged)
            {
                var page = new LoginPage(_treeDeviceItemModel.SN);
                page.UpdateDeviceName(_treeDeviceItemModel.DeviceModel.AliasName);
                page.Owner = Application.Current.MainWindow;
                this.page = page;
                page.ShowDialog();
            }
        }

        /// <summary>
        /// Group items report DeviceGroup and single devices DeviceSingle, with no selection
        /// counting as single. The serial falls back to an empty string.
        /// </summary>
        private TrackingPointProperties.DeviceTabClickProperties BuildCurrentDeviceTabClickProperties(TrackingPointDeviceTabClickOperationType operationType)
        {
            return TrackingPointBuilder.BuildDeviceTabClickProperties(
                operationType,
                (_treeDeviceItemModel?.IsGroup ?? false) ? TrackingPointDevicePageName.DeviceGroup : TrackingPointDevicePageName.DeviceSingle,
                _treeDeviceItemModel?.DeviceModel.Sn ?? string.Empty);
        }
    }
}
