/*
 * Drives the LED screen configuration page for the device picked in the tree. It reads port link
 * states, the first linked scan board size and the stored topology, and shows them through the
 * shared ScreenConfigMainViewMode canvas. It sends topology, redundancy, display-control and
 * test-pattern commands back to the device. Selecting an online, supported device runs OnLoad,
 * then Init, then GetDeviceMessage. Port load arrives over a WebSocket topic, and canvas edits
 * post port-load requests through a one-second debouncer bound to the current device. Sending
 * topology waits up to thirty seconds for a WebSocket result, and leaving or switching devices
 * unregisters handlers and undoes black screen or test patterns chosen here.
 */
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Model.ScreenConfig;
using Brireria.Core.Device.Control.ScreenConfig;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using brireria.Core.Device;
using brireria.Core.Device.Control.CommonModel.CommonEnum;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Control.VideoSource.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.Models.ScreenConfig;
using Brireria.UI.MonitorControl.Models.ScreenConfig.DisplayType;
using Brireria.UI.MonitorControl.View.LEDScreen;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MessageCenter = Base.MessageCenter;

namespace Brireria.UI.MonitorControl.ViewModel.LEDScreen
{
    /// <summary>
    /// 配屏ViewModel
    /// </summary>
    public class LEDScreenConfigViewMode : Brireria.UI.Common.ViewModel.UiDeviceSelectedViewModel, IRouterViewModelLifecycle
    {
        /// <summary>
        /// 配屏设备是否支持配屏
        /// </summary>
        bool _isSupportScreenConfig = true;

        /// <summary>
        /// Port count shown when the device answers the link-state request with an empty list; the
        /// existing port rows are then left as they were.
        /// </summary>
        const int defaultPortCount = 7; // 默认端口的数量
        #region 开窗时回读屏信息及网口带载
        /// <summary>
        /// 监听网络端口视频源带载
        /// </summary>
        private ActionDebouncer<List<CabnietData>> _portLoadDebouncer = new ActionDebouncer<List<CabnietData>>(TimeSpan.FromSeconds(1), null);

        /// <summary>
        /// 是否允许下发网口带载请求
        /// </summary>
        bool _portLoadRequestsActive = true;
        /// <summary>
        /// Latest cabinet snapshot handed to the debouncer and not yet posted. PortDrawMouseUp sets
        /// it, and the debounced action clears it only when it runs with this same list. Reset and
        /// cancel also clear it, so a non-null value means a port-load post is still waiting.
        /// </summary>
        List<CabnietData>? _pendingPortLoadSnapshot;

        /// <summary>
        /// Runs when MainViewMode reports that keyboard wiring started. A waiting snapshot is
        /// handed to MainViewMode.DeferPortLoadUntilKeyboardRelease; with nothing waiting, keyboard
        /// wiring starts without any port-load work.
        /// </summary>
        void BeginKeyboardPortLoad()
        {
            if (_pendingPortLoadSnapshot != null)
            {
                MainViewMode.DeferPortLoadUntilKeyboardRelease();
            }
        }

        /// <summary>
        /// Drops the waiting snapshot and replaces the debouncer with a fresh one.
        /// IsCurrentPortLoadSession compares the debouncer captured when a request was scheduled
        /// with this field, so every action still held by the old debouncer is turned away after
        /// this call. OnLoad and OnSendToHWCommand call it so edits from before a reload or a
        /// topology send do not post afterwards.
        /// </summary>
        private void ResetPortLoadRequests()
        {
            _pendingPortLoadSnapshot = null;
            _portLoadDebouncer.Dispose();
            _portLoadDebouncer = new ActionDebouncer<List<CabnietData>>(TimeSpan.FromSeconds(1), null);
        }

        /// <summary>
        /// Stops all port-load traffic: it clears the flag that PortDrawMouseUp checks first,
        /// disposes the debouncer without replacing it and stops keyboard wiring in MainViewMode.
        /// The disposed debouncer is not used again until ResetPortLoadRequests installs a new one.
        /// OnTreeItemSelectChanged does this right after calling here, and OnLoad does it before
        /// setting the flag back to true.
        /// </summary>
        void CancelPortLoadRequests()
        {
            _portLoadRequestsActive = false;
            _pendingPortLoadSnapshot = null;
            _portLoadDebouncer.Dispose();
            MainViewMode.CancelKeyboardWiring();
        }
        #endregion
        #region 成员属性
        /// <summary>
        /// Raised while Init or LanguageChanged rebuilds the combo boxes; the DisplayControl setter
        /// and ReduSelectionChangedCMD check it, so those programmatic selections send nothing to
        /// the device.
        /// </summary>
        bool _isLoading;

        /// <summary>
        /// Mirrors PortInfoConfiguration from the device config and is set in OnLoad.
        /// GetDeviceMessage reads nothing while it is false, and OnLoad copies it into
        /// MainViewMode.
        /// </summary>
        public bool IsSupportScreenConfig
        {
            get => _isSupportScreenConfig;
            set
            {
                _isSupportScreenConfig = value;
                RaisePropertyChanged(nameof(IsSupportScreenConfig));
            }
        }

        /// <summary>
        /// The device whose data the page shows, replaced only by OnTreeItemSelectChanged.
        /// Link-state answers and port-load sessions compare against it to drop work that belongs
        /// to an earlier device.
        /// </summary>
        public DeviceModel Device { get; set; }

        /// <summary>
        /// 当前选中的设备是否为【体验模式】切换后的【演示设备】 当前仅有体验模式下可做设备切换
        /// 这类设备是虚拟的  仅用作画面
        /// </summary>

        private bool IsDemoModeDevice => CommonAppConfig.AppCurrentWorkModel == AppWorkModel.ExperienceMode && Device?.DeviceType == DeviceType.BDR;
 
        /// <summary>
        /// The constructor attaches SelectedPortIndexChanged, DrawMouseUp and KeyboardWiringStarted
        /// to this initial instance, while OnLoaded attaches ResetAction to whatever instance
        /// MainViewMode holds at that moment.
        /// </summary>
        private ScreenConfigMainViewMode _screenConfigMainViewMode = new ScreenConfigMainViewMode();
        public ScreenConfigMainViewMode MainViewMode
        {
            get { return _screenConfigMainViewMode; }
            set
            {
                _screenConfigMainViewMode = value;
                RaisePropertyChanged(nameof(MainViewMode));
            }
        }

        /// <summary>
        /// 网口信息
        /// </summary>	
        public ObservableCollection<PortUIMode> _portItems;
        /// <summary>
        /// One PortUIMode per master port, with its backup port folded into the same row.
        /// RefreshPortStatus and SetReduPort clear and refill this same collection; a new one is
        /// created only when it is null.
        /// </summary>
        public ObservableCollection<PortUIMode> PortItems
        {
            get => _portItems;
            set => SetProperty(ref _portItems, value, true, nameof(PortItems));
        }

        /// <summary>
        /// 网口数量
        /// </summary>	
        int _portCount;
        /// <summary>
        /// Set from the number of link entries, or to defaultPortCount when the device reports no
        /// ports.
        /// </summary>
        public int PortCount
        {
            get
            {
                return _portCount;
            }
            set
            {
                _portCount = value;
                RaisePropertyChanged(nameof(PortCount));
            }
        }
        /// <summary>
        /// Sends the current MappingStaus to the device. The command is created once on first
        /// access and is always enabled.
        /// </summary>
        public ICommand MappingCommand => _mappingCommand ?? (_mappingCommand = new DelegateCommand<object>(MappingCMD, (arg) => true));
        ICommand _mappingCommand = null;
        bool _mappingStaus;
        /// <summary>
        /// The value MappingCMD sends; nothing in this class reads it back from the device.
        /// </summary>
        public bool MappingStaus
        {
            get => _mappingStaus;
            set => SetProperty(ref _mappingStaus, value, true, nameof(MappingStaus));
        }
       
        /// <summary>
        /// Refresh button: re-reads only the link states, and GetPortInfo shows and hides the
        /// loading state itself.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new DelegateCommand<object>(RefreshPortInfoCMD, (arg) => true));
        ICommand _refreshCommand = null;

        /// <summary>
        /// 是否是超长屏
        /// </summary>
        bool _isLongScreen = false;
        /// <summary>
        /// Set during a send when MainViewMode.GetCabinetMaxWidth() exceeds _maxWidth, and cleared
        /// by a successful resolution check. After a confirmed send it makes the device reboot and
        /// skips ReportScreenConfigFinished.
        /// </summary>
        public bool IsLongScreen
        {
            get => _isLongScreen;
            set
            {
                _isLongScreen = value;
                RaisePropertyChanged(nameof(IsLongScreen));
            }
        }


        /// <summary>
        /// 是否支持分辨率判断
        /// </summary>
        bool _isSupportCheckResolution = false;
        /// <summary>
        /// Set when the resolution check answers with status 3 or 6; a confirmed send then asks the
        /// device to reboot.
        /// </summary>
        public bool IsSupportCheckResolution
        {
            get => _isSupportCheckResolution;
            set
            {
                _isSupportCheckResolution = value;
                RaisePropertyChanged(nameof(IsSupportCheckResolution));
            }
        }

        #region  箱体参数
        Visibility _scanBoardVisble;
        /// <summary>
        /// Starts as Visible, the zero value of Visibility, so the first ScanBoardVisbleCommand
        /// collapses the panel.
        /// </summary>
        public Visibility ScanBoardVisble
        {
            get => _scanBoardVisble;
            set => SetProperty(ref _scanBoardVisble, value, true, nameof(ScanBoardVisble));
        }

        /// <summary>
        /// Toggles ScanBoardVisble between Visible and Collapsed.
        /// </summary>
        public ICommand ScanBoardVisbleCommand => _scanBoardVisbleCommand ?? (_scanBoardVisbleCommand = new DelegateCommand<object>(ScanBoardVisbleCMD, (arg) => true));
        ICommand _scanBoardVisbleCommand = null;
        /// <summary>
        /// Opens LoadFileView for the current device with UpdateTitle(false).
        /// </summary>
        public ICommand LoadScanBoardCommand => _loadScanBoardCommand ?? (_loadScanBoardCommand = new DelegateCommand<object>(LoadScanBoardCMD, (arg) => true));
        ICommand _loadScanBoardCommand = null;
        /// <summary>
        /// Opens LoadFileView for the current device with UpdateTitle(true).
        /// </summary>
        public ICommand CloundScanBoardCommand => _cloundScanBoardCommand ?? (_cloundScanBoardCommand = new DelegateCommand<object>(CloundScanBoardCMD, (arg) => true));
        ICommand _cloundScanBoardCommand = null;

        /// <summary>
        /// Last opened file dialog and its view model; both are replaced on every open.
        /// </summary>
        LoadFileView _loadFileView;
        LoadFileViewModel _loadFileVM;
        #endregion

        #region 冗余备份
        /// <summary>
        /// Bound to the redundancy combo box selection change; ReduSelectionChangedCMD decides
        /// whether and how to apply it.
        /// </summary>
        public ICommand ReduSelectionChangedCommand => _reduSelectionChangedCommand ?? (_reduSelectionChangedCommand = new DelegateCommand<object>(ReduSelectionChangedCMD, (arg) => true));
        ICommand _reduSelectionChangedCommand = null;

        /// <summary>
        /// 冗余模式
        /// </summary>	
        ObservableCollection<ComboBoxReduType> _reduComboBoxList;
        /// <summary>
        /// Holds NoRedu (0), HalfAndHalfRedu (1) and AdjacentRedu (2). AddReduType appends a custom
        /// entry (3) once when the device's pairing fits neither pattern.
        /// </summary>
        public ObservableCollection<ComboBoxReduType> ReduComboBoxList
        {
            get { return _reduComboBoxList; }
            set { SetProperty(ref _reduComboBoxList, value, true, nameof(ReduComboBoxList)); }
        }

        /// <summary>
        /// 当前的冗余模式
        /// </summary>
        ComboBoxReduType _selectedRedu;
        /// <summary>
        /// Whenever a non-null value differs from _selectedReduRecord it is recorded, including the
        /// -1 placeholder. LanguageChanged uses that record to reselect the same mode after the
        /// list is rebuilt.
        /// </summary>
        public ComboBoxReduType SelectedRedu
        {
            get
            {
                return _selectedRedu;
            }
            set
            {
                SetProperty(ref _selectedRedu, value, true, nameof(SelectedRedu));
                if (value != null && value.Value != _selectedReduRecord) // 排除第一次赋值
                {
                    _selectedReduRecord = value.Value;
                }
            }
        }
        #endregion

        #region 显示控制
        /// <summary>
        /// These four commands are built anew on every read. ReadFromHWCommand repeats the device
        /// read, and SendToHWCommand runs the full topology send.
        /// </summary>
        public ICommand ReadFromHWCommand => new DelegateCommand<object>(OnReadFromHWCommand);
        public ICommand SendToHWCommand => new DelegateCommand<object>(OnSendToHWCommand);
        /// <summary>
        /// DisplayControlCommoand takes a test pattern number as a string. ZoomCloseCommoand
        /// ignores its argument and sends a zoom or HDMI scale change depending on VideoVersion2.
        /// </summary>
        public ICommand DisplayControlCommoand => new DelegateCommand<string>(OnDisplayControlCommoand);
        public ICommand ZoomCloseCommoand => new DelegateCommand<string>(OnZoomCloseCommoand);


        /// <summary>
        /// 显示控制方式
        /// </summary>	
        ObservableCollection<ComboBoxReduType> _displsyControlList;
        /// <summary>
        /// Normal display (0), black screen (2) and test screen (3); SendDisplayControl and
        /// RestoreNormalDisplayOnExitIfNeeded branch on these values.
        /// </summary>
        public ObservableCollection<ComboBoxReduType> DisplayControlList
        {
            get
            {
                return _displsyControlList;
            }
            set
            {
                SetProperty(ref _displsyControlList, value, true, nameof(DisplayControlList));
            }
        }

        /// <summary>
        /// Token source for the delayed red test that follows opening a closed screen; only the
        /// newest request keeps a live source here.
        /// </summary>
        private CancellationTokenSource? _pictureTestAfterBlackOpenCts;

        /// <summary>
        /// 当前的显示控制方式
        /// </summary>
        ComboBoxReduType _displayControl;
        /// <summary>
        /// Sends to the device only when not loading, the value is non-null, something has been
        /// recorded (record not -1) and the value differs from the record. Example: with record 0,
        /// picking black screen (2) runs SendDisplayControl and records 2, and picking black screen
        /// again sends nothing. The first assignment after construction or unload only records,
        /// because the record is then -1.
        /// </summary>
        public ComboBoxReduType DisplayControl
        {
            get { return _displayControl; }
            set
            {
                SetProperty(ref _displayControl, value, true, nameof(DisplayControl));
                if (!_isLoading && value != null && _displayControlRecord >= 0 && value.Value != _displayControlRecord)
                {
                    SendDisplayControl();
                }
                if (value != null && value.Value != _displayControlRecord)
                {
                    _displayControlRecord = value.Value;
                }
            }
        }

        DrawingImage _currentDisplayType;
        /// <summary>
        /// Preview image of the last chosen test pattern, set by UpdateDisplayTypeUI and
        /// StartSolidColorPictureTest.
        /// </summary>
        public DrawingImage CurrentDisplayType
        {
            get
            {
                return _currentDisplayType;
            }
            set => SetProperty(ref _currentDisplayType, value, true, nameof(CurrentDisplayType));
        }
        #endregion
        bool _isShowLoading;
        /// <summary>
        /// Also sets the blur radius (10 while loading, 0 otherwise) and clears IsSend when loading
        /// ends. GetPortInfo and GetScreenInfo each set this to the other request's in-flight flag,
        /// so loading turns off only when the later of the two answers. Example: links answer first
        /// and loading stays on because IsGettingScreenConfig is true; then the topology answers
        /// and loading ends because IsGettingPorts is false.
        /// </summary>
        public bool IsShowLoading
        {
            get => _isShowLoading;
            set
            {
                SetProperty(ref _isShowLoading, value, true, nameof(IsShowLoading));
                EffectRadius = value ? 10 : 0;
                if (!value) // 加载结束时重置下发状态
                {
                    IsSend = false;
                }
            }
        }
        /// <summary>
        /// True while the link-state request is in flight; GetScreenInfo reads it to decide whether
        /// loading may end.
        /// </summary>
        public bool IsGettingPorts { get; set; }
        /// <summary>
        /// True while the topology read is in flight; GetPortInfo reads it to decide whether
        /// loading may end.
        /// </summary>
        public bool IsGettingScreenConfig { get; set; }

        int _effectRadius;
        /// <summary>
        /// Within this class it is set only through IsShowLoading.
        /// </summary>
        public int EffectRadius
        {
            get
            {
                return _effectRadius;
            }
            set
            {
                _effectRadius = value;
                RaisePropertyChanged(nameof(EffectRadius));
            }
        }

        bool _isSend;
        /// <summary>
        /// Marks a topology send in progress. SendConfigInfoSubscribes asks for a reboot only if it
        /// is still true when the result arrives, and any path that turns IsShowLoading off in
        /// between clears it.
        /// </summary>
        public bool IsSend
        {
            get => _isSend;
            set
            {
                _isSend = value;
                RaisePropertyChanged(nameof(IsSend));
            }
        }
        bool _redundancy;
        /// <summary>
        /// Copied from the device's ScreenConfig.Redundancy flag in OnLoad. The send path reads the
        /// device flag directly rather than this property.
        /// </summary>
        public bool Redundancy
        {
            get => _redundancy;
            set
            {
                _redundancy = value;
                RaisePropertyChanged(nameof(Redundancy));
            }
        }

        /// <summary>
        /// 由导航框架控制该View是否可见
        /// </summary>
        public bool UserControlVisble { get; set;}


        /// <summary>
        /// Link list kept when GetReduType finds a custom pairing, so choosing the custom entry (3)
        /// in SetReduPort can rebuild the rows from the device's own pairing.
        /// </summary>
        private List<PortLinkInfo> _customPortList = new List<PortLinkInfo>(); // 用于自定义端口组合 修订自定义Show界面没有信息情况
        #endregion

        #region 构造方法
        /// <summary>
        /// Size of the first linked scan board, 128 by 128 until GetEffectiveScanBoradCMD
        /// overwrites it; ResetData and SetDefaultWidthHeight use it as the default cabinet size.
        /// </summary>
        private ScanBoardSize _scanBoardSize = new ScanBoardSize() { PortIndex = 0, ConnectedIndex = 0, Width = 128, Height = 128 }; // 获取的生效的单元板数据

        /// <summary>
        /// -1 means nothing recorded yet; LanguageChanged reselects by this value after rebuilding
        /// the list.
        /// </summary>
        int _selectedReduRecord = -1; // 保存冗余备份的记录, 若值无任何变动时，失去焦点则不会触发增加冗余模式
        /// <summary>
        /// -1 means nothing recorded, which keeps the DisplayControl setter from sending. 2 or 3
        /// makes RestoreNormalDisplayOnExitIfNeeded switch the device back to normal. A device
        /// switch sets it to 0, and OnUnLoad sets it to -1.
        /// </summary>
        int _displayControlRecord = -1; // 保存显示控制的记录, 若值无任何变动时，失去焦点则不会触发下发显示控制

        /// <summary>
        /// Widest total width a send accepts before the screen counts as long. Each readback
        /// replaces it with ScreenLimit.MaxTotalWidth, the device MaxWidth, or 4096.
        /// </summary>
        int _maxWidth = 4096;

        /// <summary>
        /// 构造配屏信息
        /// </summary>
        public LEDScreenConfigViewMode() : base(false)
        {
            // Keeps port rows in step with the canvas. When the selected port index changes there,
            // the row whose master number is index + 1 gets the master highlight and every other
            // row loses it. Example: index 2 highlights master port 3. Backup highlights are left
            // as they were.
            MainViewMode.SelectedPortIndexChanged = new Action<int>((portindex) => //根据选择变动端口的带载位置
            {
                for (int i = 0; i < PortItems?.Count; i++)
                {
                    if (PortItems[i].MasterPortInt == portindex + 1)
                    {
                        PortItems[i].IsMasterSelected = true;
                    }
                    else
                    {
                        PortItems[i].IsMasterSelected = false;
                    }
                }
            });
            // Canvas mouse-up posts a debounced port-load request, and the start of keyboard
            // wiring hands any waiting request to MainViewMode. Both hooks are attached once for
            // the lifetime of this view model.
            MainViewMode.DrawMouseUp += PortDrawMouseUp;
            MainViewMode.KeyboardWiringStarted += BeginKeyboardPortLoad;
            PortItems = new ObservableCollection<PortUIMode>();
            _reduComboBoxList = new ObservableCollection<ComboBoxReduType>();
            // The backing field is set directly so the SelectedRedu setter does not touch
            // _selectedReduRecord, which stays -1.
            _selectedRedu = new ComboBoxReduType();
            DisplayControlList = new ObservableCollection<ComboBoxReduType>();
            // Goes through the setter, but _displayControlRecord is still -1, so the empty item's
            // value is only recorded and nothing is sent.
            DisplayControl = new ComboBoxReduType();
        }

        /// <summary>
        /// 界面加载
        /// </summary>
        public override void OnLoaded()
        {
            base.OnLoaded();
            // Removing before adding keeps a single ResetData subscription when the page loads
            // more than once.
            MainViewMode.ResetAction -= ResetData;
            MainViewMode.ResetAction += ResetData;
            // 订阅高级登录成功消息
            MessageCenter.MessageCenter.Instance.Unsubscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage);
            // Same remove-then-add pattern, so repeated loads attach one handler for the
            // high-level login message.
            MessageCenter.MessageCenter.Instance.Subscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage);
        }

        /// <summary>
        /// 高级账号登录成功消息响应
        /// </summary>
        private void OnIsHighLevelLoginMessage(object sender, MessageCenter.MessageEventArgs e)
        {
            // Continues only when the message carries the boolean false; true, null or any other
            // payload is ignored. A false value takes the monitor router back out of this page.
            if (e?.Data is not bool isLoginVal || isLoginVal != false)
                return;
            RouterManager.Instance.MonitorRouter?.GoBack();
        }

        /// <summary>
        /// Rebuilds both combo lists so their names follow the current language, then reselects by
        /// recorded value. _isLoading is raised so the DisplayControl setter does not resend, and
        /// the previous flag is restored in finally even if a lookup throws. A missing record falls
        /// back to the first entry, so a redundancy record of -1 becomes NoRedu (0), which the
        /// setter then records.
        /// </summary>
        private void LanguageChanged(object sender, LanguageType e)
        {
            var temp = _isLoading;
            _isLoading = true;
            try
            {
                UpdateReduComboBox();
                UpdateDisplayControlComboBox();
                DisplayControl = DisplayControlList.FirstOrDefault(x => x.Value == _displayControlRecord) ?? DisplayControlList[0];
                SelectedRedu = ReduComboBoxList.FirstOrDefault(x => x.Value == _selectedReduRecord) ?? ReduComboBoxList[0];
            }
            finally
            {
                _isLoading = temp;
            }
        }
        #endregion

        #region ResetAction
        /// <summary>
        /// ResetData
        /// </summary>
        /// <param name="port">端口，用于将端口带载置为0</param>
        public void ResetData(int port)
        {
            // Called through MainViewMode.ResetAction. The canvas cell size goes back to the scan
            // board size, which is 128 by 128 before any readback.
            MainViewMode.ResetPortLoadReleaseSchedule();
            MainViewMode.IsClickPort = true;
            if (_scanBoardSize != null)
            {
                MainViewMode.Width = _scanBoardSize.Width;
                MainViewMode.IsClickPort = true;
                MainViewMode.Height = _scanBoardSize.Height;
            }
            else
            {
                MainViewMode.Width = 128;
                MainViewMode.IsClickPort = true;
                MainViewMode.Height = 128;
            }
            // port -1 zeroes every row's load. Any other value is a zero-based port, so only the
            // row whose master number is port + 1 is zeroed and the loop stops there. Example:
            // port 2 zeroes master port 3, and a port that is only a backup matches no row.
            foreach (var item in PortItems)
            {
                if (port == -1)
                {
                    item.PortLoadPercent = 0;
                }
                else
                {
                    if (item.MasterPortInt == port + 1)
                    {
                        item.PortLoadPercent = 0;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// True when at least one canvas cabinet is wired: PortIndex is neither 255 nor 254 and
        /// ConnectIndex is not negative. An empty canvas gives false, and the load display paths
        /// then show zero instead of the device figures.
        /// </summary>
        private bool HasAnyLocalWiredCabinets()
        {
            return MainViewMode.Cabniets.Any(c =>
                c.PortIndex != 255 &&
                c.PortIndex != 254 &&
                c.ConnectIndex >= 0);
        }

        /// <summary>
        /// Treats the rate as a fraction and returns a percent rounded up to one decimal: multiply
        /// by 1000, take the ceiling, divide by 10. Example: 0.12345 gives 123.45, then 124, then
        /// 12.4; 0.5 gives exactly 50.0.
        /// </summary>
        private static double ToPortLoadPercent(float loadRate)
        {
            return Math.Ceiling(loadRate * 1000.0) / 10.0;
        }

        /// <summary>
        /// Zeroes every row; a null collection is left alone.
        /// </summary>
        private void ResetAllPortLoadPercent()
        {
            if (PortItems == null) return;
            foreach (var port in PortItems)
            {
                port.PortLoadPercent = 0;
            }
        }

        /// <summary>
        /// Called before posting a port-load request so the rows already read zero when nothing is
        /// wired.
        /// </summary>
        private void SyncPortLoadWhenNoLocalWiring()
        {
            if (!HasAnyLocalWiredCabinets())
            {
                ResetAllPortLoadPercent();
            }
        }

        #endregion

        #region 初始化方法
        /// <summary>
        /// 设备此界面切换时重新加载配屏相关信息
        /// </summary>
        /// <param name="model"></param>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Only device nodes matter; other tree items, and nodes without a DeviceModel, leave
            // the page unchanged.
            if (model is TreeDeviceItemModel deviceModel)
            {
                if (deviceModel.DeviceModel is null)
                    return;
                var statusSn = deviceModel.DeviceModel.Sn;
                var statusVal = deviceModel.DeviceModel.Status;
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnTreeItemSelectChanged sn={statusSn} status={statusVal} vmHash={GetHashCode()}");

                // 从一台设备切到另一台设备前，必须先卸载上一台设备的 WebSocket 回调。
                if (Device is not null && !string.IsNullOrEmpty(Device.Sn) &&
                    !string.Equals(Device.Sn, statusSn, StringComparison.Ordinal))
                {
                    // The old device is left before Device is replaced. The delayed red test is
                    // cancelled, and its port-load handler is removed under the same key
                    // PortLoadSubscribes used. The old device is passed explicitly, so
                    // RestoreNormalDisplayOnExitIfNeeded addresses it and not the new one.
                    NLogHelper.LogInfo($"[LEDScreenConfigTrace] switch device leave old sn={Device.Sn} displayRecord={_displayControlRecord}");
                    CancelPendingPictureTestAfterBlackOpen();
                    Core.Device.WebSocketChannel.WebSocketManager.Instance.UnregisterTopicHandler(Device.Sn, MessageTopic.WsPortLoadInfo, "LEDScreen_port_load");
                    RestoreNormalDisplayOnExitIfNeeded(Device);
                    // 0 counts as normal display recorded, so the next different pick on the new
                    // device is sent, and a later exit restores nothing unless black or test is
                    // chosen again.
                    _displayControlRecord = 0; //切换设备后，默认不同步显示控制，只有在用户操作时再同步
                }


                // Selecting a different device cancels every port-load session and installs a
                // fresh debouncer, so requests scheduled for the previous device fail the session
                // check. The active flag stays false until OnLoad runs.
                if (Device != deviceModel.DeviceModel)
                {
                    CancelPortLoadRequests();
                    ResetPortLoadRequests();
                }

                Device = deviceModel.DeviceModel;

                // A device that is not online and logged in keeps the page without a reload, and
                // port-load requests stay disabled.
                if (Device.Status != DeviceStatus.OnlineLogged)
                {
                    NLogHelper.LogInfo("[LEDScreenConfigTrace] OnTreeItemSelectChanged skip OnLoad (not OnlineLogged) sn=" + Device?.Sn);
                    return;
                }

                // ScreenConfig.IsSupport decides whether the page may stay at all; OnLoad later
                // uses PortInfoConfiguration to decide whether anything is read.
                if (!CheckIsSupportScreenConfig(deviceModel))
                {
                    NLogHelper.LogInfo("[LEDScreenConfigTrace] OnTreeItemSelectChanged GoBack (not support screen config) sn=" + Device?.Sn);
                    RouterManager.Instance.MonitorRouter?.GoBack();
                    return;
                }

                NLogHelper.LogInfo("[LEDScreenConfigTrace] OnTreeItemSelectChanged -> OnLoad sn=" + Device?.Sn);
                OnLoad();
            }
        }

        /// <summary>
        /// 加载配屏相关信息
        /// </summary>
        private void OnLoad()
        {
            // The fresh debouncer is installed before the flag turns on, so PortDrawMouseUp never
            // schedules on a disposed debouncer once requests are active again.
            ResetPortLoadRequests();
            _portLoadRequestsActive = true;
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnLoad enter sn={Device?.Sn}");
            // 设备是否支持配置屏信息

            if (Device != null && Device.SFConfig != null && Device.SFConfig.ConfigInfo != null && Device.SFConfig.ConfigInfo.ScreenConfig.PortInfoConfiguration)
            {
                IsSupportScreenConfig = true;

                // Resets the combo boxes and starts the device reads.
                Init();
            }
            else
            {
                // Without port info configuration nothing is read, but the WebSocket port-load
                // subscription below is still made.
                IsSupportScreenConfig = false;
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnLoad PortInfoConfiguration=false, skip Init sn={Device?.Sn}");
            }

            MainViewMode.IsSupportScreenConfig = IsSupportScreenConfig;

            // With NoLedOut monitoring, OnSendToHWCommand also accepts only a one-by-one cabinet
            // grid.
            MainViewMode.IsMonitoringNoLedOut = Device?.SFConfig?.ConfigInfo?.Monitoring?.NoLedOut == true;

            //冗余备份是否支持
            Redundancy = Device?.SFConfig?.ConfigInfo?.ScreenConfig?.Redundancy == true;

            // Registers the port-load handler for the current serial number; OnUnLoad and the
            // device switch remove it.
            PortLoadSubscribes();
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnLoad leave sn={Device?.Sn} IsSupportScreenConfig={IsSupportScreenConfig}");
        }

        /// <summary>
        /// 检Device 是否支持配屏相关配屏信息
        /// </summary>
        /// <returns></returns>
        private bool CheckIsSupportScreenConfig(TreeDeviceItemModel _deviceModel)
        {
            // False when any object along the chain is null or ScreenConfig.IsSupport is false.
            if (_deviceModel is not null && _deviceModel.DeviceModel is not null && _deviceModel.DeviceModel.SFConfig is not null && _deviceModel.DeviceModel.SFConfig.ConfigInfo is not null && _deviceModel.DeviceModel.SFConfig.ConfigInfo.ScreenConfig.IsSupport)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Init 初始化配屏相关信息
        /// 
        /// 端口配屏
        /// /port_info_configuration
        /// </summary>
        public void Init()
        {
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] Init enter sn={Device?.Sn}");
            // Raised so that filling the combo boxes and selecting normal display do not send
            // commands through the DisplayControl setter.
            _isLoading = true;
            InitReduComboBox();
            InitDisplayControlComboBox();
            // Normal display (0) is the starting choice on every load, falling back to the first
            // entry.
            DisplayControl = DisplayControlList.FirstOrDefault(x => x.Value == 0) ?? DisplayControlList[0];

            // 获取设备配屏端口带载信息
            GetDeviceMessage();

            // 重置撤销记录
            MainViewMode?.ClearUndo();
            _isLoading = false;
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] Init leave sn={Device?.Sn}");
        }
        /// <summary>
        /// 同下，master 即 isMaster（null 按主端口）
        /// </summary>
        public void PortSelectedUpdate(PortUIMode item, bool? master) => PortSelectedUpdate(item, master ?? true);

        /// <summary>
        /// 端口选中状态变化
        /// </summary>
        /// <param name="item">处理的端口</param>
        /// <param name="isMaster">true:主端口被点击，false:备份端口被点击</param>
        public void PortSelectedUpdate(PortUIMode item, bool isMaster)
        {
            // Exactly one row ends up highlighted: the clicked row gets the master or backup
            // highlight, and every other row loses both. The canvas SelectedPortIndex becomes the
            // zero-based number of the clicked port. Example: clicking the backup of row (1, 5)
            // sets index 4. An item not in PortItems clears every highlight and leaves the index
            // unchanged.
            for (int i = 0; i < PortItems.Count; i++)
            {
                if (PortItems[i] == item)
                {
                    if (isMaster)
                    {
                        PortItems[i].IsMasterSelected = true;
                        PortItems[i].IsSlaveSelected = false;

                        if (MainViewMode != null)
                        {
                            MainViewMode.SelectedPortIndex = PortItems[i].MasterPortInt - 1;
                        }
                    }
                    else
                    {
                        PortItems[i].IsMasterSelected = false;
                        PortItems[i].IsSlaveSelected = true;

                        if (MainViewMode != null)
                        {
                            MainViewMode.SelectedPortIndex = PortItems[i].SlavePortInt - 1;
                        }


                    }
                    continue;
                }
                else
                {
                    PortItems[i].IsMasterSelected = false;
                    PortItems[i].IsSlaveSelected = false;
                }
            }
        }

        private void GetDeviceMessage([CallerMemberName] string caller = nameof(GetDeviceMessage))
        {
            // caller receives the calling member's name and is only used in log lines.
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] GetDeviceMessage caller={caller} sn={Device?.Sn} IsSupportScreenConfig={IsSupportScreenConfig}");
            if (IsSupportScreenConfig)
            {
                // Starts three independent requests: link states, the first linked scan board size
                // and the stored topology. Loading ends once the links and the topology have both
                // answered; the scan board answer does not touch the loading state.
                IsShowLoading = true;
                GetPortInfo();
                GetEffectiveScanBoradCMD(); // 刷卡接收卡互带获取箱体参数
                GetScreenInfo(caller);
            }
        }

        /// <summary>
        /// 重置冗余备份下拉
        /// </summary>
        private void InitReduComboBox()
        {
            // A null list is left alone. Otherwise the three standard modes are reloaded, and a
            // missing or unnamed selection becomes a please-select placeholder with value -1.
            if (ReduComboBoxList == null)
                return;

            UpdateReduComboBox();

            if (SelectedRedu == null || SelectedRedu.Name == string.Empty)
            {
                SelectedRedu = new ComboBoxReduType()
                {
                    Name = ResourceDictionaryManager.GetResource("PleaseSelectSmt"),
                    Value = -1
                };
            }
        }

        private void UpdateReduComboBox()
        {
            // Also drops any custom entry (3); GetReduType adds it again after the next link-state
            // read if the pairing still needs it.
            ReduComboBoxList.Clear();
            ReduComboBoxList.Add(new ComboBoxReduType() { Name = ResourceDictionaryManager.GetResource("NoRedu"), Value = 0 });
            ReduComboBoxList.Add(new ComboBoxReduType() { Name = ResourceDictionaryManager.GetResource("HalfAndHalfRedu"), Value = 1 });
            ReduComboBoxList.Add(new ComboBoxReduType() { Name = ResourceDictionaryManager.GetResource("AdjacentRedu"), Value = 2 });
        }

        /// <summary>
        /// 重置显示控制下拉
        /// </summary>
        private void InitDisplayControlComboBox()
        {
            // Mirrors InitReduComboBox, but a missing or unnamed selection falls back to the first
            // entry, normal display, instead of a placeholder.
            if (DisplayControlList == null)
                return;

            UpdateDisplayControlComboBox();

            if (DisplayControl == null || DisplayControl.Name == string.Empty)
            {
                DisplayControl = DisplayControlList[0];
            }
        }

        private void UpdateDisplayControlComboBox()
        {
            DisplayControlList.Clear();
            // SendDisplayControl sends CloseTest and SetBlackScreenValue for 0 and 2, and starts
            // the red picture test for 3.
            DisplayControlList.Add(new ComboBoxReduType() { Name = ResourceDictionaryManager.GetResource("Control_NormalDisplay"), Value = 0 });
            DisplayControlList.Add(new ComboBoxReduType() { Name = ResourceDictionaryManager.GetResource("BlackScreen"), Value = 2 });
            DisplayControlList.Add(new ComboBoxReduType() { Name = ResourceDictionaryManager.GetResource("TestScreen"), Value = 3 });
        }


        /// <summary>
        /// 根据网口情况调整界面
        /// </summary>
        /// <param name="ports"></param>
        private void RefreshPortStatus(List<PortLinkInfo> ports)
        {
            // Rebuilds the rows from the device's link list in two passes, because a backup can
            // only attach to a master row that already exists. Example: masters at indexes 0 and 1
            // plus backups at 2 and 3 belonging to 0 and 1 give rows (1, 3) and (2, 4). A backup
            // whose master is missing is dropped, and a null list leaves the rows empty.
            if (_portItems == null)
            {
                _portItems = new ObservableCollection<PortUIMode>();
            }
            _portItems.Clear();

            #region 更改逻辑，复用多次 for
            // 遍历，首先保存主口
            for (int i = 0; i < ports?.Count; i++)
            {
                if (ports[i].IsMasterPort)
                {
                    PortUIMode p = new PortUIMode();
                    // Row numbers are one-based; device indexes are zero-based.
                    p.MasterPortInt = ports[i].PortIndex + 1;
                    // Status 1 counts as linked; any other status shows the link as down.
                    p.MasterLinkEnable = ports[i].Status == 1;
                    // The device's load rate is shown only when at least one cabinet is wired on
                    // the canvas.
                    p.PortLoadPercent = HasAnyLocalWiredCabinets() ? ToPortLoadPercent(ports[i].LoadRate) : 0;
                    _portItems.Add(p);
                }
            }

            // 遍历，保存备份口
            for (int i = 0; i < ports?.Count; i++)
            {
                if (!ports[i].IsMasterPort)
                {
                    PortUIMode p = FindPortUIMode(ports[i].BelongPort);
                    if (p != null)
                    {
                        p.HaveSlavePort = true;
                        p.SlavePortInt = ports[i].PortIndex + 1;
                        p.SlaveLinkEnable = ports[i].Status == 1;
                    }
                }
            }

            PortItems = _portItems;

            #endregion

            // 设置默认选中项
            if (MainViewMode.SelectedPortIndex == -1)
            {
                // -1 means nothing is selected on the canvas yet, so port index 0 becomes the
                // selection.
                MainViewMode.SelectedPortIndex = 0;
            }
            // Only a master row can be highlighted here; when the selected index is a backup port,
            // no row is highlighted.
            var portitem = PortItems.Where(x => x.MasterPortInt == MainViewMode.SelectedPortIndex + 1).FirstOrDefault();
            if (portitem != null)
            {
                portitem.IsMasterSelected = true;
            }


        }

        /// <summary>
        /// Returns the row whose master number is masterPortIndex + 1, or null. masterPortIndex is
        /// zero-based, like the device's BelongPort.
        /// </summary>
        private PortUIMode FindPortUIMode(int masterPortIndex)
        {
            PortUIMode p = null;
            for (int i = 0; i < _portItems?.Count; i++)
            {
                if (_portItems[i].MasterPortInt == masterPortIndex + 1)
                {
                    p = _portItems[i];
                    break;
                }
            }
            return p;
        }

        /// <summary>
        /// 设置默认宽高
        /// </summary>
        /// <param name="portInt"></param>
        /// <param name="isReadBack"></param>
        private void SetDefaultWidthHeight(int portInt, bool isReadBack = false)
        {
            // Changes the default width and height only when no cabinet sits on port portInt,
            // which is one-based, so port 1 is index 0. IsClickPort is read first and written back
            // after each dimension, so the call leaves it as it found it.
            if (MainViewMode.Cabniets.ToList().Find(c => c.PortIndex == portInt - 1) == null)
            {
                var temp = MainViewMode.IsClickPort;
                if (_scanBoardSize != null)
                {
                    MainViewMode.Width = _scanBoardSize.Width;
                    MainViewMode.IsClickPort = temp;
                    MainViewMode.Height = _scanBoardSize.Height;
                    MainViewMode.IsClickPort = temp;
                }
                else
                {
                    MainViewMode.Width = 128;
                    MainViewMode.IsClickPort = temp;
                    MainViewMode.Height = 128;
                    MainViewMode.IsClickPort = temp;
                }
            }

        }

        #region 屏体-显示控制
        private void SendDisplayControl()
        {
            // Nothing is sent to a device that is not online and logged in; the combo box still
            // shows and records the new choice.
            if (Device?.Status != DeviceStatus.OnlineLogged)
            {
                return;
            }
            if (DisplayControl == null)
                return;

            // Normal (0) and black (2) both close any running test first, and the black screen
            // value is set only if that succeeds: true for normal, false for black.
            // EnsureNormalDisplayWhenBlackScreen also sends true to leave the CLOSE state. A
            // failure at either step shows an error, and the combo box stays on the new choice.
            if (DisplayControl.Value == 0 || DisplayControl.Value == 2)
            {
                DisplayControlService.Instance.CloseTest((result) =>
                {
                    if (result == null || !result.IsSuccess)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                        return;
                    }

                    DisplayControlService.Instance.SetBlackScreenValue(DisplayControl.Value == 0, (a) => {
                        if (a == null || !a.IsSuccess)
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                        }
                    });
                });
                return;
            }
            // Test screen (3) runs the red picture test; any other value sends nothing.
            if (DisplayControl.Value == 3)
            {
                SendPictureTest();
            }
        }

        /// <summary>
        /// 打开自测
        /// </summary>
        private void SendPictureTest()
        {
            // Reads the screen state first. An open screen gets the red test at once. A CLOSE
            // state is opened with SetBlackScreenValue(true), and the test follows after
            // BlackToTestSettleDelayMs. A failed read or open shows an error and sends no test.
            ScreenStatusService.Instance.GetScreenState((result) =>
            {
                if (result == null || !result.IsSuccess || result.Data == null)
                {
                    NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendPictureTest GetScreenState failed. {result?.Code}==>{result?.Message}");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                    return;
                }

                if (!string.Equals(result.Data.Status, nameof(StatusModel.CLOSE), StringComparison.OrdinalIgnoreCase))
                {
                    StartSolidColorPictureTest();
                    return;
                }

                // 黑屏：打开成功后等 BlackToTestSettleDelayMs 毫秒再纯红自测，避免电源/控制卡未复位就发测试。
                DisplayControlService.Instance.SetBlackScreenValue(true, (setResult) =>
                {
                    if (setResult == null || !setResult.IsSuccess)
                    {
                        NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendPictureTest OPEN failed. {setResult?.Code}==>{setResult?.Message}");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                        return;
                    }

                    // Any earlier delayed test is cancelled before a new one starts, so only the
                    // latest open leads to a test.
                    CancelPendingPictureTestAfterBlackOpen();
                    _pictureTestAfterBlackOpenCts = new CancellationTokenSource();
                    // Fire and forget; the async method catches and logs its own exceptions.
                    _ = SendPictureTestAfterBlackOpenAsync(_pictureTestAfterBlackOpenCts.Token);
                });
            });
        }

        /// <summary>
        /// 黑屏打开成功后的延时纯红自测（仅用于关→开场景）。
        /// </summary>
        private const int BlackToTestSettleDelayMs = 500;

        /// <summary>
        /// Waits the settle delay. Because ConfigureAwait(true) keeps the captured context,
        /// StartSolidColorPictureTest runs on the same context that started the wait. Cancellation
        /// during or right after the delay is logged and sends nothing.
        /// </summary>
        private async Task SendPictureTestAfterBlackOpenAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(BlackToTestSettleDelayMs, cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                StartSolidColorPictureTest();
            }
            catch (OperationCanceledException)
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendPictureTestAfterBlackOpenAsync cancelled sn={Device?.Sn}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[LEDScreenConfigTrace] SendPictureTestAfterBlackOpenAsync unobserved exception sn={Device?.Sn}", ex);
            }
        }

        private void CancelPendingPictureTestAfterBlackOpen()
        {
            // Takes the source and clears the field before cancelling, so a nested call finds
            // nothing to cancel. The source is always disposed, and an ObjectDisposedException
            // from Cancel is swallowed.
            var cts = _pictureTestAfterBlackOpenCts;
            _pictureTestAfterBlackOpenCts = null;
            if (cts == null)
                return;

            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                cts.Dispose();
            }
        }

        private void StartSolidColorPictureTest()
        {
            // Shows the red preview and sends red as a solid colour, matching the Red case of
            // UpdateDisplayTypeUI.
            CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorRedDrawingImage");
            SendSolidColorTest(0xFF0000);
        }


        /// <summary>
        /// 根据当前选择更新UI显示
        /// </summary>
        /// <param name="type">测试显示类型</param>
        private void UpdateDisplayTypeUI(DisplayTetsType type)
        {
            // Each case sets the preview image and sends the matching pattern. Solid colours are
            // 0xRRGGBB values, and gradients add an orientation of 0 for left-right or 1 for
            // top-bottom. Grids send a single bit. The default case only changes the preview and
            // sends nothing.
            switch (type)
            {
                // 纯色测试图片
                case DisplayTetsType.Red:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorRedDrawingImage");
                    SendSolidColorTest(0xFF0000);
                    break;
                case DisplayTetsType.Green:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorGreenDrawingImage");
                    SendSolidColorTest(0x00FF00);
                    break;
                case DisplayTetsType.Blue:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorBlueDrawingImage");
                    SendSolidColorTest(0x0000FF);
                    break;
                case DisplayTetsType.WathetBlue:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorBlue1DrawingImage");
                    SendSolidColorTest(0x00FFFF);
                    break;
                case DisplayTetsType.Yellow:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorYellowDrawingImage");
                    SendSolidColorTest(0xFFFF00);
                    break;
                case DisplayTetsType.Purple:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorPoupleDrawingImage");
                    SendSolidColorTest(0xFF00FF);
                    break;
                case DisplayTetsType.White:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorWhiteDrawingImage");
                    SendSolidColorTest(0xFFFFFF);
                    break;

                // 渐变色测试图片
                case DisplayTetsType.RedLRGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("RedLRDrawingImage");
                    SendGradientTest(0xFF0000, 0); // 红色，横向
                    break;
                case DisplayTetsType.GreenLRGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("GreenLRDrawingImage");
                    SendGradientTest(0x00FF00, 0); // 绿色，横向
                    break;
                case DisplayTetsType.BlueLRGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("BlueRLDrawingImage");
                    SendGradientTest(0x0000FF, 0); // 蓝色，横向
                    break;
                case DisplayTetsType.WhiteLRGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("WhiteLRDrawingImage");
                    SendGradientTest(0xFFFFFF, 0); // 白色，横向
                    break;
                case DisplayTetsType.RedTBGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("RedTBDrawingImage");
                    SendGradientTest(0xFF0000, 1); // 红色，纵向
                    break;
                case DisplayTetsType.GreenTBGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("GreenTBDrawingImage");
                    SendGradientTest(0x00FF00, 1); // 绿色，纵向
                    break;
                case DisplayTetsType.BlueTBGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("BlueTBDrawingImage");
                    SendGradientTest(0x0000FF, 1); // 蓝色，纵向
                    break;
                case DisplayTetsType.WhiteTBGradient:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("WhiteTBDrawingImage");
                    SendGradientTest(0xFFFFFF, 1); // 白色，纵向
                    break;

                // 网格图片
                case DisplayTetsType.VerGrid:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("lineVerDrawingImage");
                    // Grid modes are powers of two: 1 vertical, 2 horizontal, 4 and 8 for the two
                    // diagonals.
                    SendGridTest(Convert.ToInt32(Math.Pow(2,0))); // 垂直1
                    break;
                case DisplayTetsType.HorGrid:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("lineHorDrawingImage");
                    SendGridTest(Convert.ToInt32(Math.Pow(2, 1))); // 水平2
                    break;
                case DisplayTetsType.LeftTopToRightBottomGrid:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("linetbDrawingImage");
                    SendGridTest(Convert.ToInt32(Math.Pow(2, 2))); // 从左上到右下 4
                    break;
                case DisplayTetsType.LeftBottomToRightTopGrid:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("linebtDrawingImage");
                    SendGridTest(Convert.ToInt32(Math.Pow(2, 3))); // 从左下到右上 8
                    break;

                // 默认情况，显示默认图片
                default:
                    CurrentDisplayType = ResourceDictionaryManager.GetResourceObj<DrawingImage>("ColorRedDrawingImage");
                    break;
            }

        }

        #region 纯色调试图片
        private void SendSolidColorTest(int color)
        {
            // A failed or missing answer shows an error; success is silent.
            DisplayControlService.Instance.SetSolidColorTest(color, (Action<ResultData<object>>)((result) =>
            {
                if (result == null || !result.IsSuccess)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                }
            }));
        }
        #endregion

        #region 渐变色调试图片
        /// <summary>
        /// 渐变色
        /// </summary>
        /// <param name="color"></param>
        /// <param name="orientation"></param>
        private void SendGradientTest(int color, int orientation)
        {
            // Orientation follows UpdateDisplayTypeUI: 0 for left-right, 1 for top-bottom;
            // failures show an error.
            DisplayControlService.Instance.SetGradientTest(color, orientation, (Action<ResultData<object>>)((result) =>
            {
                if (result == null || !result.IsSuccess)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                }
            }));
        }
        #endregion

        #region 网格调试图片
        /// <summary>
        /// 网格测试图片
        /// </summary>
        /// <param name="gridMode"></param>
        private void SendGridTest(int gridMode)
        {
            // gridMode is one of the bit values 1, 2, 4 or 8 chosen in UpdateDisplayTypeUI;
            // failures show an error.
            DisplayControlService.Instance.SetGridTest(gridMode, (Action<ResultData<object>>)((result) =>
            {
                if (result == null || !result.IsSuccess)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                }
            }));
        }
        #endregion
        #endregion

        #region 屏体-冗余备份
        /// <summary>
        /// 获取设备配屏的冗余模式
        /// </summary>
        /// <param name="ports">网口链路信息</param>
        private void GetReduType(List<PortLinkInfo> ports)
        {
            // Infers the redundancy pattern from the rows RefreshPortStatus just built. As many
            // links as rows means no backups (0). Otherwise the first row picks a candidate, and
            // isSameRedu checks every row. Example with eight ports: rows (1, 5), (2, 6), (3, 7),
            // (4, 8) give 1 + 4 = 5, so half-and-half (1); rows (1, 2), (3, 4), (5, 6), (7, 8)
            // give adjacent (2). Anything else is custom (3).
            int Redu_Type = 0;
            if (_portItems == null || _portItems.Count == 0 || ports == null || ports.Count == _portItems.Count)
            {
                Redu_Type = 0;
            }
            else
            {
                if (_portItems[0].MasterPortInt + 1 == _portItems[0].SlavePortInt)
                {
                    Redu_Type = 2;
                }
                else if (_portItems[0].MasterPortInt + _portItems.Count == _portItems[0].SlavePortInt)
                {
                    Redu_Type = 1;
                }
                else
                {
                    Redu_Type = 3;
                }

                if (Redu_Type != 3)
                {
                    if (!isSameRedu(Redu_Type)) // 再次判断每一个是否合法，若不合法直接判定为自定义
                    {
                        Redu_Type = 3;
                    }
                }
                // Only a custom result changes state here: the link list is kept and the custom
                // entry is added.
                if (Redu_Type == 3)
                {
                    _customPortList = ports;

                    AddReduType();
                }

            }

            // Assigning null and then a new placeholder leaves the combo box on please-select
            // whatever pattern was found, and the setter records -1.
            SelectedRedu = null;
            SelectedRedu = new ComboBoxReduType()
            {
                Name = ResourceDictionaryManager.GetResource("PleaseSelectSmt"),
                Value = -1
            };
        }


        /// <summary>
        /// 增加冗余类型 主要用于自定义指定
        /// </summary>
        /// <param name="value"></param>
        private void AddReduType(int value = 3)
        {
            // Adds the custom entry at most once; any value other than 3 changes nothing.
            var isExistCustomize = false;
            for (int i = 0; i < ReduComboBoxList.Count; i++)
            {
                if (ReduComboBoxList[i].Value == value)
                {
                    isExistCustomize = true;
                    break;
                }
            }

            if (!isExistCustomize && value == 3)
            {
                ReduComboBoxList.Add(new ComboBoxReduType()
                {
                    Name = ResourceDictionaryManager.GetResource("CustomizeRedu"),
                    Value = value
                });
            }
        }

        /// <summary>
        /// 是否是相应的某一个冗余模式
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool isSameRedu(int type)
        {
            // True only when every row fits the pattern. Adjacent (2) needs slave = master + 1,
            // and half-and-half (1) needs slave = master + row count. Example: with four rows, (2,
            // 6) passes for type 1 because 2 + 4 = 6. Other type values, and an empty or null row
            // list, return true.
            var isSame = true;
            for (int i = 0; i < _portItems?.Count; i++)
            {
                if (type == 2)
                {
                    if (_portItems[i].MasterPortInt + 1 != _portItems[i].SlavePortInt)
                    {
                        isSame = false;
                        break;
                    }
                }
                else if (type == 1)
                {
                    if (_portItems[i].MasterPortInt + _portItems.Count != _portItems[i].SlavePortInt)
                    {
                        isSame = false;
                        break;
                    }
                }
            }
            return isSame;
        }

        private void ReduSelectionChangedCMD(Object obj)
        {
            // Ignored while combo boxes are being rebuilt and when nothing is selected.
            if (_isLoading || SelectedRedu is null) return;
            // No redundancy is applied at once. Any other mode first asks for confirmation in a
            // non-modal dialog. Confirming clears the undo history and applies the mode selected
            // at that moment. Not confirming leaves rows and canvas untouched, while the combo box
            // keeps the new choice.
            if (SelectedRedu.Value == 0)
            {
                SetReduPort(SelectedRedu.Value);
            }
            else if (SelectedRedu.Value != 0)
            {
                DialogWindow dia = new DialogWindow();
                DialogBoxViewModel dialogBoxViewModel = (DialogBoxViewModel)dia.DataContext;

                dialogBoxViewModel.SetDialogType(Common.Enum.DialogType.Delete);
                dialogBoxViewModel.Content = ResourceDictionaryManager.GetResource("ReduPort_Label");
                dialogBoxViewModel.ContentTip = ResourceDictionaryManager.GetResource("ReduRightItemDeleteTipContent");
                dialogBoxViewModel.TipsVisibility = Visibility.Visible;
                dialogBoxViewModel.RightButtomText = ResourceDictionaryManager.GetResource("DialogTitle_Confirm");

                dialogBoxViewModel.ConfirmCallback = new Action(() =>
                {
                    // 重置撤销记录
                    MainViewMode?.ClearUndo();
                    SetReduPort(SelectedRedu.Value);
                });
                dia.Show();
            }
        }
        #endregion


        /// <summary>
        /// Regroups the current rows locally; nothing reaches the device until SendToHWCommand. All
        /// ports are first flattened into a list sorted by number, so grouping works by position.
        /// Example with seven ports: adjacent (2) gives (1, 2), (3, 4), (5, 6) and port 7 alone;
        /// half-and-half (1) gives (1, 4), (2, 5), (3, 6) and port 7 alone.
        /// </summary>
        private void SetReduPort(int type)
        {
            List<PortBaeInfo> ports = ConvertToPortInfo(_portItems);
            this._portItems.Clear();
            // No redundancy turns every port, backups included, into a standalone master row.
            if (type == 0)
            {
                for (int i = 0; i < ports.Count; i++)
                {
                    PortUIMode uiMode = new PortUIMode();
                    uiMode.MasterPortInt = ports[i].PortInt;
                    uiMode.PortLoadPercent = ports[i].PortLoadPercent;
                    uiMode.MasterLinkEnable = ports[i].PortLink;
                    uiMode.IsMasterSelected = ports[i].IsSelected;
                    _portItems.Add(uiMode);
                }
                PortItems = _portItems;
                RemoveScreenRect();
            }
            else
            {
                // Custom (3) rebuilds the rows from the link list saved by GetReduType and leaves
                // the canvas as it is.
                if (type == 3)
                {
                    RefreshPortStatus(_customPortList);
                    return;
                }
                for (int i = 0; i < ports.Count / 2; i++)
                {
                    PortUIMode portUIMode = new PortUIMode();
                    if (type == 2)
                    {
                        // Adjacent numbers come from positions, not from the stored PortInt, so
                        // they match only when ports are numbered 1 to n without gaps.
                        portUIMode.MasterPortInt = i * 2 + 1;
                        portUIMode.PortLoadPercent = ports[i * 2].PortLoadPercent;
                        portUIMode.MasterLinkEnable = ports[i * 2].PortLink;
                        portUIMode.IsMasterSelected = ports[i * 2].IsSelected;

                        portUIMode.HaveSlavePort = true;
                        portUIMode.SlavePortInt = i * 2 + 2;
                        portUIMode.SlaveLinkEnable = ports[i * 2 + 1].PortLink;
                    }
                    else if (type == 1)
                    {
                        portUIMode.MasterPortInt = i + 1;
                        portUIMode.PortLoadPercent = ports[i].PortLoadPercent;
                        portUIMode.MasterLinkEnable = ports[i].PortLink;
                        portUIMode.IsMasterSelected = ports[i].IsSelected;
                        portUIMode.HaveSlavePort = true;
                        portUIMode.SlavePortInt = i + ports.Count / 2 + 1;
                        portUIMode.SlaveLinkEnable = ports[i + ports.Count / 2].PortLink;                        
                    }
                    _portItems.Add(portUIMode);
                }
                // With an odd count the last port has no partner and becomes a master row on its
                // own.
                if (ports.Count % 2 == 1)
                {
                    PortUIMode portUI = new PortUIMode();
                    portUI.MasterPortInt = ports.Count;
                    portUI.PortLoadPercent = ports[ports.Count - 1].PortLoadPercent;
                    portUI.MasterLinkEnable = ports[ports.Count - 1].PortLink;
                    portUI.IsMasterSelected = ports[ports.Count - 1].IsSelected;
                    _portItems.Add(portUI);
                }
                PortItems = _portItems;
                // Cabinets drawn on ports that have just become backups are taken off their port.
                RemoveScreenRect();
            }
        }

        /// <summary>
        /// 移除有备份从口的绘制
        /// </summary>
        private void RemoveScreenRect()
        {
            // Each cabinet on a backup port gets PortIndex 255, which HasAnyLocalWiredCabinets
            // treats as not wired. The canvas is redrawn once after all rows are handled.
            for (int i = 0; i < _portItems.Count; i++)
            {
                if (_portItems[i].HaveSlavePort)
                {
                    MainViewMode.Cabniets.ToList().FindAll(c => c.PortIndex == _portItems[i].SlavePortInt - 1)?.ToList().ForEach(c => c.PortIndex = 255);
                }
            }
            MainViewMode.DrawAngle();
        }

        #region 设置端口冗余
        private List<PortBaeInfo> ConvertToPortInfo(ObservableCollection<PortUIMode> portUIList)
        {
            // Flattens the rows into one entry per port, backups included, sorted by port number
            // as SetReduPort's positional grouping needs. Backup entries carry the link state and
            // highlight but no load percent.
            List<PortBaeInfo> lists = new List<PortBaeInfo>();
            for (int i = 0; i < portUIList.Count; i++)
            {
                PortBaeInfo portinfo = new PortBaeInfo();
                portinfo.PortInt = portUIList[i].MasterPortInt;
                portinfo.PortLink = portUIList[i].MasterLinkEnable;
                portinfo.PortLoadPercent = portUIList[i].PortLoadPercent;
                portinfo.IsSelected = portUIList[i].IsMasterSelected;
                lists.Add(portinfo);
                if (portUIList[i].HaveSlavePort)
                {
                    PortBaeInfo portinfo1 = new PortBaeInfo();
                    portinfo1.PortInt = portUIList[i].SlavePortInt;
                    portinfo1.PortLink = portUIList[i].SlaveLinkEnable;
                    portinfo1.IsSelected = portUIList[i].IsSlaveSelected;
                    lists.Add(portinfo1);
                }
            }
            // 按端口从小到大排列
            lists = lists.OrderBy(p => p.PortInt).ToList();
            return lists;
        }
        #endregion
        #endregion

        /// <summary>
        /// Schedules a port-load post for the cabinets the canvas hands over on mouse-up. The data
        /// goes through the debouncer, and the answer is applied on the UI thread only if the
        /// session is still current.
        /// </summary>
        private void PortDrawMouseUp(List<CabnietData> list)
        {
            // Skipped while port-load requests are disabled, without a device, or during keyboard
            // wiring.
            if (!_portLoadRequestsActive || Device is null)
            {
                return;
            }

            if (MainViewMode.IsKeyboardWiring)
            {
                return;
            }

            SyncPortLoadWhenNoLocalWiring();

            // Cabinets are copied with CopyTo so later canvas edits cannot change the data waiting
            // in the debouncer; a null list becomes an empty one.
            var cabsSnapshot = list?.Select(c =>
            {
                CabnietData cloneCabinet = new CabnietData();
                c.CopyTo(cloneCabinet);
                return cloneCabinet;
            }).ToList()
                               ?? new List<CabnietData>();

            _pendingPortLoadSnapshot = cabsSnapshot;
            // The device and debouncer are captured so the action and its answer can check that
            // they still belong to the current session.
            var device = Device;
            var debouncer = _portLoadDebouncer;
            debouncer.Debounce((cabs, completed) =>
            {
                // completed is signalled at most once. Interlocked.Exchange lets only the first
                // caller through, whether that is the failed session check, the answer's finally
                // block or the exception handler.
                var completionSignaled = 0;
                void SignalCompleted()
                {
                    if (Interlocked.Exchange(ref completionSignaled, 1) == 0)
                    {
                        completed();
                    }
                }

                if (!IsCurrentPortLoadSession(device, debouncer))
                {
                    SignalCompleted();
                    return;
                }

                // Only the snapshot still marked as waiting is cleared; a newer snapshot set after
                // this one was scheduled stays waiting.
                if (ReferenceEquals(_pendingPortLoadSnapshot, cabs))
                {
                    _pendingPortLoadSnapshot = null;
                }

                try
                {
                    NLogHelper.LogInfo($"[LEDScreenConfigTrace] POST port load sn={device.Sn} cabinetCount={cabs?.Count ?? 0}");
                    // The request is made even for an empty cabinet list.
                    ScreenControlService.Instance.SetPortConfigInfo(cabs ?? new List<CabnietData>(), (result) =>
                    {
                        void ApplyResult()
                        {
                            try
                            {
                                // Checked again because the answer can arrive after a device
                                // switch, a reload or the start of keyboard wiring.
                                if (!IsCurrentPortLoadSession(device, debouncer))
                                {
                                    return;
                                }

                                if (!HasAnyLocalWiredCabinets())
                                {
                                    ResetAllPortLoadPercent();
                                    return;
                                }

                                // Real devices take their load figures from the WebSocket topic,
                                // so a successful answer changes the rows only for the demo
                                // device.
                                if (result == null || !result.IsSuccess)
                                {
                                    NLogHelper.LogInfo($"下发单网口配屏信息失败!SetPortConfigInfo() code={result?.Code}");
                                    return;
                                }

                                if (IsDemoModeDevice)
                                {
                                    TryApplyDemoPortsLoadFromResult(result);
                                }
                            }
                            finally
                            {
                                SignalCompleted();
                            }
                        }

                        // Applied directly when already on the UI thread, otherwise posted there
                        // with normal priority.
                        if (UiDispatcherProvider.IsOnUiThread())
                        {
                            ApplyResult();
                            return;
                        }
                        UiDispatcherProvider.Post(ApplyResult, UiDispatchPriority.Normal);
                    });
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("下发网口带载请求异常", ex);
                    SignalCompleted();
                }
            }, cabsSnapshot, false);
        }

        private bool IsCurrentPortLoadSession(DeviceModel device, ActionDebouncer<List<CabnietData>> debouncer)
        {
            // A request belongs to the current session only while all of these hold: requests are
            // active, the page shows the same device object, and the debouncer has not been
            // replaced. Keyboard wiring must also be off, and PlayControlService must target that
            // same device. If any one fails, the work is dropped.
            return _portLoadRequestsActive &&
                   ReferenceEquals(Device, device) &&
                   ReferenceEquals(_portLoadDebouncer, debouncer) &&
                   !MainViewMode.IsKeyboardWiring &&
                   ReferenceEquals(PlayControlService.Instance.DeviceModel, device);
        }

        /// <summary>
        /// 订阅网络相关状态
        /// </summary>
        private void PortLoadSubscribes()
        {
            // Without a serial number nothing is subscribed.
            if (Device is null || string.IsNullOrEmpty(Device.Sn))
            {
                return;
            }
            NLogHelper.LogInfo($"monitor_led_ports_load_info Subscribe");
            // The key LEDScreen_port_load is the one OnUnLoad and the device switch pass when
            // unregistering.
            WebSocketManager.Instance.RegisterTopicHandler(Device?.Sn, MessageTopic.WsPortLoadInfo, true, (topic, sn, data) =>
            {

                if (topic == MessageTopic.WsPortLoadInfo.ToString())
                {
                    // The payload is UTF-8 JSON; a message that deserializes to null is logged and
                    // ignored.
                    var message = iJsonConvert.DeserializeObject<WSMessage<PortsLoad>>(Encoding.UTF8.GetString(data.Span));
                    if (message == null)
                    {
                        NLogHelper.LogInfo($"monitor_led_ports_load_info message == null");
                        return;
                    }
                    NLogHelper.LogInfo($"monitor_led_ports_load_info message = {iJsonConvert.SerializeObject(message.data, Formatting.Indented)}");

                    var plsinfo = message.GetData();

                    // An empty report changes nothing. Otherwise all rows are zeroed first, so
                    // ports missing from the report read zero. Each reported zero-based index then
                    // updates the master row numbered index + 1, and backup ports are not updated.
                    if (plsinfo != null && plsinfo.portsLoadInfo.Count > 0)
                    {
                        if (!HasAnyLocalWiredCabinets())
                        {
                            NLogHelper.LogInfo($"[LEDScreenConfigTrace] WS portLoad ignored (no local wire) sn={Device?.Sn}");
                            ResetAllPortLoadPercent();
                            return;
                        }
                        foreach (var item in PortItems)
                        {
                            item.PortLoadPercent = 0;
                        }
                        foreach (var item in plsinfo.portsLoadInfo)
                        {
                            if (item.PortIndex >= 0)
                            {
                                var port = PortItems.Where(x => x.MasterPortInt == item.PortIndex + 1).FirstOrDefault();
                                if (port != null)
                                {
                                    port.PortLoadPercent = ToPortLoadPercent(item.LoadRate);
                                }

                            }
                        }
                    }
                }
            }, "LEDScreen_port_load");
        }
        /// <summary>
        /// 从端口带载结果刷新演示带载
        /// </summary>
        private void TryApplyDemoPortsLoadFromResult(ResultData<object> result)
        {
            // Only for the demo device and a successful answer. Typed PortsLoad data is used
            // directly; otherwise OriginalData is parsed as JSON, and a parse error is logged and
            // leaves the rows as they were.
            if (!IsDemoModeDevice || result == null || !result.IsSuccess)
                return;

            if (result.Data is PortsLoad typed)
            {
                ApplyDemoPortsLoadToUi(typed.portsLoadInfo);
                return;
            }

            if (string.IsNullOrEmpty(result.OriginalData))
                return;

            try
            {
                var parsed = iJsonConvert.DeserializeObject<PortsLoad>(result.OriginalData);
                ApplyDemoPortsLoadToUi(parsed?.portsLoadInfo);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"演示模式解析网口带载失败: {ex.Message}", ex);
            }
        }

        private void ApplyDemoPortsLoadToUi(List<PortLoadInfo> portsLoadInfo)
        {
            // Follows the WebSocket handler's rules. Everything reads zero when nothing is wired;
            // otherwise all rows are zeroed and those named in the list are set. A null or empty
            // list leaves every row at zero, and negative indexes are skipped.
            if (!IsDemoModeDevice || PortItems == null)
                return;

            if (!HasAnyLocalWiredCabinets())
            {
                ResetAllPortLoadPercent();
                return;
            }

            foreach (var item in PortItems)
                item.PortLoadPercent = 0;

            if (portsLoadInfo == null || portsLoadInfo.Count == 0)
                return;

            foreach (var item in portsLoadInfo)
            {
                if (item.PortIndex < 0)
                    continue;
                var port = PortItems.FirstOrDefault(x => x.MasterPortInt == item.PortIndex + 1);
                if (port != null)
                    port.PortLoadPercent = ToPortLoadPercent(item.LoadRate);
            }
        }

        /// <summary>
        /// 演示模式：带载超限提示使用固定上限，避免与客户端配置的单口带载文案冲突。
        /// </summary>
        /// <param name="portMaxLoadTenThousands">展示用上限（万像素），非客户端配置项</param>
        private static string BuildDemoPortOverloadMessage(int portMaxLoadTenThousands = 65)
        {
            // Builds the overload header followed by the per-port limit in parentheses. The
            // default 65 is the figure the send path also shows when the device reports a limit of
            // zero.
            var header = ResourceDictionaryManager.GetResource("ScreenConfigOverLoad");
            var detail = string.Format(ResourceDictionaryManager.GetResource("ScreenConfig_PortMaxLoad"), portMaxLoadTenThousands);
            return $"{header}({detail})";
        }

        private bool TryShowDemoPortOverloadTip(IReadOnlyList<CabnietData> cabinets)
        {
            // Real devices return false without checking.
            if (!IsDemoModeDevice)
                return false;

            // Only wired cabinets are passed to DemoPortLoadCalculator, using the same wiring rule
            // as HasAnyLocalWiredCabinets.
            var portLoadInfos = cabinets
                .Where(cab => cab.PortIndex != 255 && cab.PortIndex != 254 && cab.ConnectIndex >= 0)
                .Select(cab => new ScanBoardInfo
                {
                    PortIndex = cab.PortIndex,
                    ConnectIndex = cab.ConnectIndex,
                    Width = cab.Width,
                    Height = cab.Height
                });

            // On overload the error is shown and the failed send is tracked; returning true tells
            // the caller to stop.
            if (!DemoPortLoadCalculator.HasAnyPortOverload(portLoadInfos))
                return false;

            var msg = BuildDemoPortOverloadMessage();
            ResultBox.Instance.ShowResult(msg, Common.Enum.ResultType.Error);
            TrackScreenTopologyApply(false, msg);
            return true;
        }




        #region ==============拼接端口 重构============

        /// <summary>
        /// 下发拼接配置
        /// </summary>
        private async void OnSendToHWCommand(Object obj)
        {
            // Runs its checks in order and stops at the first failure: demo handling, the
            // one-by-one grid rule for NoLedOut, the per-port width limit, opening a closed
            // screen, the long-screen limit and the resolution check. Only after all of them are
            // the backup pairing and the topology sent.
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnSendToHWCommand enter sn={Device?.Sn}");
            // The demo device never sends anything; it reports success unless the local overload
            // check fails.
            if (IsDemoModeDevice)
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnSendToHWCommand demo virtual device, skip");
                // 演示模式：先校验网口带载，超限则提示
                if (TryShowDemoPortOverloadTip(MainViewMode.GetDatas(true) ?? new List<CabnietData>()))
                    return;
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), Common.Enum.ResultType.Sucess);
                TrackScreenTopologyApply(true, "");
                return;
            }

            // NoLedOut monitoring accepts only a one-by-one cabinet grid.
            if (Device?.SFConfig?.ConfigInfo?.Monitoring?.NoLedOut == true &&
                (MainViewMode.Col != 1 || MainViewMode.Row != 1))
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnSendToHWCommand abort (Monitoring.NoLedOut requires 1x1) sn={Device?.Sn}");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfig_NoLedOutReceiverCardCountError"), Common.Enum.ResultType.Error);
                return;
            }

            // 不支持软分辨率判断，且存在网口超带载
            if (!MainViewMode.IsSupportAutoDiscount && MainViewMode.SinglePortOverLoad != 0 && MainViewMode.GetCabinetPortMaxWidth().Exists(r => r > MainViewMode.SinglePortOverLoad))
            {
                // Without automatic discount, a non-zero SinglePortOverLoad from readback caps
                // each port's cabinet width, and any port above it aborts before anything is sent.
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnSendToHWCommand abort (port overload) sn={Device?.Sn}");
                MainViewMode.ShowPortOverload();
                return;
            }

            // A closed screen is opened before sending; if that fails, the send is abandoned and
            // the error has already been shown.
            var normalDisplayOk = await EnsureNormalDisplayWhenBlackScreen();
            if (!normalDisplayOk)
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnSendToHWCommand abort (ensure normal display failed) sn={Device?.Sn}");
                return;
            }

            IsShowLoading = true;
            IsSend = true;
            // 取消键盘微调与 debounce 中未发出的端口带载，避免覆盖本次配屏下发
            MainViewMode.CancelKeyboardWiring();
            ResetPortLoadRequests();
            var cabinets = MainViewMode.GetDatas(true);

            // 不支持软分辨率判断且是超长屏 (超出校正画布能力)
            IsSupportCheckResolution = false;
            // The long-screen state is decided against _maxWidth from the last readback, and an
            // overlength screen that MainViewMode does not validate is refused.
            IsLongScreen = MainViewMode.GetCabinetMaxWidth() > _maxWidth;
            if (MainViewMode.GetCabinetMaxWidth() > _maxWidth && !MainViewMode.ValidOverlengthScreen())
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnSendToHWCommand abort (overlength invalid) sn={Device?.Sn}");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_OverLenthScreenFailedTip"), Common.Enum.ResultType.Error);
                IsShowLoading = false;
                return;
            }

            bool isContinue = false;
            // With automatic resolution matching, the device is asked first. Status 3 or 6 sets
            // IsSupportCheckResolution, 4 and 7 ask the user in a modal dialog, and 5 refuses. Any
            // other status, or a failed request, continues unchanged. A successful answer also
            // clears IsLongScreen.
            if (Device.SFConfig.ConfigInfo.Resolution.AutoScreenMatchingResolution)
            {
                MainViewMode.GetScanBoardMaxinfo(out int w, out int h);
                var res = await ScreenControlService.Instance.CheckResolutionStatus(w, h, cabinets ?? new List<CabnietData>());
                if (res != null && res.Data != null && res.IsSuccess)
                {
                    NLogHelper.LogInfo($"配屏下发，是否支持分辨率适配，res.Data={iJsonConvert.SerializeObject(res.Data, Formatting.Indented)};");
                    IsLongScreen = false;
                    IsSupportCheckResolution = false;
                    DialogWindow dia = new DialogWindow();
                    switch (res.Data.status)
                    {
                        case 3:
                            IsSupportCheckResolution = true;
                            break;
                        case 4:
                            if (dia.DataContext is DialogBoxViewModel diaVM)
                            {
                                diaVM.SetDialogType(Brireria.UI.Common.Enum.DialogType.Default);
                                diaVM.ContentTip = ResourceDictionaryManager.GetResource("ExceedLoadingTip2");
                                diaVM.Content = ResourceDictionaryManager.GetResource("IsContinueSend");
                                diaVM.TipsVisibility = Visibility.Visible;
                                // isContinue becomes true only through the confirm callback; if
                                // the dialog closes any other way, the send is aborted.
                                diaVM.ConfirmCallback = new Action(() => { isContinue = true; });
                                dia.ShowDialog();
                            }
                            if (!isContinue)
                            {
                                IsShowLoading = false;
                                return;
                            }
                            break;
                        case 5:
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("SuperClockTip"), Common.Enum.ResultType.Error);
                            IsShowLoading = false;
                            return;
                        case 6:
                            IsSupportCheckResolution = true;
                            break;
                        case 7:
                            if (dia.DataContext is DialogBoxViewModel diaVM2)
                            {
                                diaVM2.SetDialogType(Brireria.UI.Common.Enum.DialogType.Default);
                                diaVM2.Content = ResourceDictionaryManager.GetResource("IsContinueSend");
                                // The tip is filled with two width values and two height values
                                // taken from the answer's side data.
                                diaVM2.ContentTip = string.Format(ResourceDictionaryManager.GetResource("ExceedWHTip2"), res.Data.side.width[0], res.Data.side.width[1], res.Data.side.height[0], res.Data.side.height[1]);
                                diaVM2.TipsVisibility = Visibility.Visible;
                                diaVM2.ConfirmCallback = new Action(() => { isContinue = true; });
                                dia.ShowDialog();
                            }
                            if (!isContinue)
                            {
                                IsShowLoading = false;
                                return;
                            }
                            break;

                        default:
                            // 其它
                            break;
                    }
                }
                else
                {
                    NLogHelper.LogInfo($"配屏下发，是否支持分辨率适配，res=null;");
                }
            }
            // The backup pairing is sent separately and is not awaited; its failure shows an error
            // but does not stop the topology send.
            if (Device.SFConfig.ConfigInfo.ScreenConfig.Redundancy)
            {
                ScreenControlService.Instance.SetBackupPortsInfo(BackupInfoConvert(), (result) =>
                {
                    if (result == null || !result.IsSuccess)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SendFailedTip"), Common.Enum.ResultType.Error);
                        NLogHelper.LogInfo($"下发配屏冗余信息失败!SetBackupPortsInfo()");
                    }
                });
            }
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] SetScreenConfigInfo (PUT) request sn={Device?.Sn} IsLongScreen={IsLongScreen} IsSupportCheckResolution={IsSupportCheckResolution} isCheckPortLoad={!isContinue}");
            // The last argument is true unless the user confirmed continuing past a warning; it is
            // logged as isCheckPortLoad.
            ScreenControlService.Instance.SetScreenConfigInfo(cabinets, (result) =>
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] SetScreenConfigInfo callback sn={Device?.Sn} success={result != null && result.IsSuccess} code={result?.Code} errCode={result?.Data?.ErrorCode}");
                if (result != null && result.IsSuccess && result.Data != null)
                {

                    switch (result.Data.ErrorCode)
                    {
                        // This immediate answer only accepts the request. The final result is
                        // awaited over WebSocket for up to 30 seconds, with loading left on.
                        case (int)OverLoadType.Success: // 未超带载 下发成功
                            NLogHelper.LogInfo($"未超带载SetScreenConfigInfo");
                            _ = SendConfigInfoSubscribes(30);
                            NLogHelper.LogInfo($"[LEDScreenConfigTrace] start SendConfigInfoSubscribes(30) sn={Device?.Sn}");



                            break;
                        case (int)OverLoadType.PortOverLoad: // 端口超带载
                            // The limit is shown in units of ten thousand, and a reported 0 shows
                            // 65. Example: 650000 shows 65, and 1300000 shows 130. Only the first
                            // portsLoadInfo entry is read.
                            string overLoadInfo = string.Format(ResourceDictionaryManager.GetResource("ScreenConfig_PortMaxLoad"), result.Data.portsLoadInfo[0].PortMaxLoad == 0 ? 65 : result.Data.portsLoadInfo[0].PortMaxLoad / 10000);
                            var sizeOver = ResourceDictionaryManager.GetResource("ScreenConfigOverLoad") + "(" + overLoadInfo + ")";
                            ResultBox.Instance.ShowResult(sizeOver, Common.Enum.ResultType.Error);
                            TrackScreenTopologyApply(false, sizeOver);
                            IsShowLoading = false;
                            break;
                        case (int)OverLoadType.ControlOverLoad: // 控制器超带载
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad2"), Common.Enum.ResultType.Error);
                            TrackScreenTopologyApply(false, ResourceDictionaryManager.GetResource("ScreenConfigOverLoad2"));
                            IsShowLoading = false;
                            break;
                        case (int)OverLoadType.HubOverLoad: // 级联超带载
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad3"), Common.Enum.ResultType.Error);
                            TrackScreenTopologyApply(false, ResourceDictionaryManager.GetResource("ScreenConfigOverLoad3"));
                            IsShowLoading = false;
                            break;
                        case (int)OverLoadType.TotalOverLoad: // 总带载超带载
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad4"), Common.Enum.ResultType.Error);
                            TrackScreenTopologyApply(false, ResourceDictionaryManager.GetResource("ScreenConfigOverLoad4"));
                            IsShowLoading = false;
                            break;
                    }
                }
                else
                {
                    // A failed or empty answer ends loading and tracks the failure, using the
                    // device message when there is one.
                    NLogHelper.LogInfo($"[LEDScreenConfigTrace] SetScreenConfigInfo failed branch, no SendConfigInfoSubscribes sn={Device?.Sn}");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                    NLogHelper.LogInfo($"下发配屏信息失败!SetScreenConfigInfo()");
                    TrackScreenTopologyApply(false, result?.Message ?? ResourceDictionaryManager.GetResource("Control_SetFailedTip"));
                    IsShowLoading = false;
                }
            }, !isContinue);
        }

        /// <summary>
        /// 订阅配屏下发事件
        /// </summary>
        /// <returns></returns>
        private async Task SendConfigInfoSubscribes(int time)
        {
            // Waits for the WebSocket result of a topology send and then runs the follow-up steps:
            // reboot, screen size update and the finished report. The loading state ends in the
            // finally block whatever happens.
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendConfigInfoSubscribes enter waitSec={time} sn={Device?.Sn} IsLongScreen={IsLongScreen} IsSupportCheckResolution={IsSupportCheckResolution} IsSend={IsSend}");
            // The token source cancels after time seconds, which ends the wait as cancelled; it is
            // disposed when the method returns.
            using var source = new CancellationTokenSource();
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            source.CancelAfter(TimeSpan.FromSeconds(time));

            if (Device is not null && !string.IsNullOrEmpty(Device.Sn))
            {
                var ss = Device.Sn;
                // Registered under the key LEDScreen_configScreen_result, which the finally block
                // removes whatever the outcome. Without a serial number nothing is registered, and
                // the wait can only end by timeout.
                WebSocketManager.Instance.RegisterTopicHandler(ss, MessageTopic.WsScreenConfigResult, false, (topic, sn, data) =>
                {
                    if (topic == MessageTopic.WsScreenConfigResult.ToString())
                    {
                        var res = iJsonConvert.DeserializeObject<WSMessage<OverLoadInfo>>(Encoding.UTF8.GetString(data.Span));
                        if (res == null)
                        {
                            return;

                        }
                        var wsConfig = false;
                        var overLoadinfo = res.GetData();
                        if (overLoadinfo != null)
                        {
                            NLogHelper.LogInfo($"[LEDScreenConfigTrace] WS screen_display_configScreen_result sn={sn} errorCode={overLoadinfo.ErrorCode}");
                            // OverLoadType.Success does not end the wait; every other code does.
                            // ConfigSuccess ends it with true, while the overload codes and
                            // unrecognised codes end it with false.
                            var isfinish = (overLoadinfo.ErrorCode != (int)OverLoadType.Success);
                            switch (overLoadinfo.ErrorCode)
                            {
                                case (int)OverLoadType.PortOverLoad:
                                    string overLoadInfo = string.Format(ResourceDictionaryManager.GetResource("ScreenConfig_PortMaxLoad"), overLoadinfo.portsLoadInfo[0].PortMaxLoad == 0 ? 65 : overLoadinfo.portsLoadInfo[0].PortMaxLoad / 10000);
                                    var sizeOver = ResourceDictionaryManager.GetResource("ScreenConfigOverLoad") + "(" + overLoadInfo + ")";
                                    ResultBox.Instance.ShowResult(sizeOver, Common.Enum.ResultType.Error);
                                    wsConfig = false;
                                    break;
                                case (int)OverLoadType.ControlOverLoad:
                                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad2"), Common.Enum.ResultType.Error);
                                    wsConfig = false;
                                    break;
                                case (int)OverLoadType.HubOverLoad:
                                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad3"), Common.Enum.ResultType.Error);
                                    wsConfig = false;
                                    break;
                                case (int)OverLoadType.TotalOverLoad:
                                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfigOverLoad4"), Common.Enum.ResultType.Error);
                                    wsConfig = false;
                                    break;
                                case (int)OverLoadType.ConfigSuccess:
                                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SendSuccessTip"), Common.Enum.ResultType.Sucess);
                                    wsConfig = true;
                                    break;
                                case (int)OverLoadType.Success:
                                    break;
                            }
                            if (isfinish)
                            {
                                tcs.SetResult(wsConfig);
                            }
                        }
                    }
                }, "LEDScreen_configScreen_result");
            }

            try
            {
                // On timeout the completion source is cancelled, so the await throws and the
                // timeout branch below runs.
                source.Token.Register(() => tcs.TrySetCanceled());

                var taskResult = await tcs.Task;
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendConfigInfoSubscribes await done sn={Device?.Sn} taskResult={taskResult}");
                NLogHelper.LogDebug($"[ScreenResolution] screen_display_configScreen_result websocket result is {taskResult}");

                // The outcome is tracked before any follow-up step.
                TrackScreenTopologyApply(taskResult);
                if (taskResult && Device != null)
                {
                    // A reboot is requested only while IsSend is still set, and only when the
                    // screen needs resolution handling or is long.
                    if (IsSend)
                    {
                        if (IsSupportCheckResolution || (!IsSupportCheckResolution && IsLongScreen))
                        {
                            NLogHelper.LogInfo($"[LEDScreenConfigTrace] UpdateDeviceAction Reboot sn={Device.Sn}");
                            DeviceManager.Instance.UpdateDeviceAction(Device.Sn, DeviceAction.Reboot);
                        }
                    }
                    // Without automatic discount the stored screen size is reset to 0 by 0; with
                    // it, the size is read from the device.
                    if (!MainViewMode.IsSupportAutoDiscount)
                    {
                        NLogHelper.LogInfo($"screen_display_configScreen_result update screen size");
                        DeviceListService.Instance.ResetScreenSize(Device, 0, 0);
                        NLogHelper.LogInfo($"screen_display_configScreen_result update screen size finished");
                    }
                    else
                    {
                        NLogHelper.LogInfo($"screen_display_configScreen_result  update screen size from device");
                        DeviceListService.Instance.UpdateScreenSize(Device);
                    }

                    if (!IsLongScreen)
                    {
                        NLogHelper.LogInfo($"[LEDScreenConfigTrace] ReportScreenConfigFinished sn={Device.Sn}");
                        NLogHelper.LogDebug($"[ScreenResolution] screen_display_configScreen_result ReportScreenConfigFinished");
                        ScreenControlService.Instance.ReportScreenConfigFinished();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                var wsState = Device != null && !string.IsNullOrEmpty(Device.Sn)
                    ? WebSocketManager.Instance.GetWebSocketState(Device.Sn) : System.Net.WebSockets.WebSocketState.None;
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendConfigInfoSubscribes OperationCanceled (timeout) sn={Device?.Sn} wsState={wsState}");
                NLogHelper.LogDebug($"[ScreenResolution] screen_display_configScreen_result timeout");
                TrackScreenTopologyApply(false, ResourceDictionaryManager.GetResource("Device_Operation_Timeout"));
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_Operation_Timeout"), Common.Enum.ResultType.Error);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[LEDScreenConfigTrace] SendConfigInfoSubscribes exception sn={Device?.Sn} screen_display_configScreen_result", ex);
                TrackScreenTopologyApply(false, ex.Message);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_Operation_Failed"), Common.Enum.ResultType.Error);
            }
            finally
            {
                NLogHelper.LogInfo($"[LEDScreenConfigTrace] SendConfigInfoSubscribes finally sn={Device?.Sn}");
                // Loading always ends here, which also clears IsSend through the IsShowLoading
                // setter.
                IsShowLoading = false;
                if (Device is not null && !string.IsNullOrEmpty(Device.Sn))
                {
                    WebSocketManager.Instance.UnregisterTopicHandler(Device.Sn, MessageTopic.WsScreenConfigResult, "LEDScreen_configScreen_result");
                }
            }
        }

        #endregion

        #region 网口与箱体
        /// <summary>
        /// 设置映射状态
        /// </summary>
        private void MappingCMD(object obj)
        {
            // A failed or missing answer shows an error; success is silent.
            ScreenControlService.Instance.SetMappingStatus(MappingStaus, (result) =>
            {
                if (result == null || !result.IsSuccess)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                }
            });
        }

        private void RefreshPortInfoCMD(object obj)
        {
            GetPortInfo(true);
        }

        /// <summary>
        /// 获取网口链路状态
        /// </summary>
        /// <param name="isOnly">是否单独刷新网口</param>
        private void GetPortInfo(bool isOnly = false)
        {
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] GetPortInfo (LINK) isOnly={isOnly} sn={Device?.Sn}");
            // The refresh button shows loading itself; during a full read, GetDeviceMessage has
            // already done so.
            if (isOnly)
            {
                IsShowLoading = true;
            }
            IsGettingPorts = true;
            ScreenControlService.Instance.GetLinkStates((result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    var ports = result.Data;
                    // Answers tagged with another serial number, from a device selected earlier,
                    // are ignored.
                    if (ports != null && result.Sn == Device?.Sn)
                    {
                        if (ports.Count > 0)
                        {
                            PortCount = ports.Count;
                        }
                        else
                        {
                            // An empty port list keeps the current rows and skips redundancy
                            // detection.
                            PortCount = defaultPortCount;
                            IsGettingPorts = false;
                            IsShowLoading = IsGettingScreenConfig;
                            return;
                        }
                        RefreshPortStatus(ports);
                        // Redundancy detection reads the rows just rebuilt, so it has to follow
                        // RefreshPortStatus.
                        GetReduType(ports);
                    }
                }
                if (isOnly)
                {
                    IsShowLoading = false;
                }
                IsGettingPorts = false;
                // Loading stays on while the topology read is still out.
                IsShowLoading = IsGettingScreenConfig;
            });
        }

        /// <summary>
        /// 获取生效的箱体参数
        /// </summary>
        private void GetEffectiveScanBoradCMD()
        {
            // The size is stored for later defaults and applied at once to port 1 if nothing is
            // wired there; a failed or empty answer changes nothing.
            ScreenControlService.Instance.GetFirstLinkScanBoardCardInfo((result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    var scanBoard = result.Data;
                    if (scanBoard != null)
                    {
                        _scanBoardSize.PortIndex = scanBoard.PortIndex;
                        _scanBoardSize.ConnectedIndex = scanBoard.ConnectedIndex;
                        _scanBoardSize.Width = scanBoard.Width;
                        _scanBoardSize.Height = scanBoard.Height;
                        MainViewMode.IsClickPort = true;
                        SetDefaultWidthHeight(1, true);
                    }
                }
            });
        }

        private void ScanBoardVisbleCMD(object obj)
        {
            // Any state other than Visible becomes Visible.
            if (ScanBoardVisble == Visibility.Visible)
            {
                ScanBoardVisble = Visibility.Collapsed;
                return;
            }
            ScanBoardVisble = Visibility.Visible;
        }

        /// <summary>
        /// 本地加载箱体文件
        /// </summary>
        private void LoadScanBoardCMD(object obj)
        {
            // A new dialog is created each time and targeted at the current device; ShowDialog
            // blocks until it closes.
            _loadFileView = new LoadFileView();
            _loadFileVM = (LoadFileViewModel)_loadFileView.DataContext;
            _loadFileVM.TargetDevice = Device;
            _loadFileVM.TargetDeviceSn = Device?.Sn;
            _loadFileVM.UpdateTitle(false);
            _loadFileView.ShowDialog();
        }

        /// <summary>
        /// 云端加载箱体文件
        /// </summary>
        private void CloundScanBoardCMD(object obj)
        {
            // Identical to LoadScanBoardCMD except for UpdateTitle(true).
            _loadFileView = new LoadFileView();
            _loadFileVM = (LoadFileViewModel)_loadFileView.DataContext;
            _loadFileVM.TargetDevice = Device;
            _loadFileVM.TargetDeviceSn = Device?.Sn;
            _loadFileVM.UpdateTitle(true);
            _loadFileView.ShowDialog();
        }

        /// <summary>
        /// 从设备回读配屏信息
        /// </summary>
        private void OnReadFromHWCommand(object obj)
        {
            NLogHelper.LogInfo("[LEDScreenConfigTrace] OnReadFromHWCommand sn=" + Device?.Sn);
            // The demo device reports success without reading anything.
            if (IsDemoModeDevice)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ReadSuccessState"), Common.Enum.ResultType.Sucess);
                return;
            }
            // Repeats the full read of links, scan board and topology, logged with this method as
            // caller.
            GetDeviceMessage();
        }

        /// <summary>
        /// 读取配屏信息
        /// </summary>
        private void GetScreenInfo(string caller = nameof(GetScreenInfo))
        {
            NLogHelper.LogInfo("[LEDScreenConfigTrace] GetScreenInfo REQUEST GetScreenConfigInfo (GET) caller=" + caller + " sn=" + Device?.Sn);
            // The automatic discount flag is taken from the device config before the request and
            // defaults to false.
            IsGettingScreenConfig = true;
            MainViewMode.IsSupportAutoDiscount = Device?.SFConfig?.ConfigInfo?.ScreenConfig?.IsSupportAutoDiscount ?? false;
            ScreenControlService.Instance.GetScreenConfigInfo((result) =>
            {
                var needSetPortLoad = false;
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogInfo($"[LEDScreenConfigTrace] GetScreenInfo OK caller={caller} sn={Device?.Sn} code={result.Code}");
                    NLogHelper.LogInfo("读取配屏信息成功!!!");
                    // An empty answer keeps the current canvas.
                    if (result.Data == null || result.Data.ScreenAttributes == null || result.Data.ScreenAttributes.Count == 0)
                    {
                        NLogHelper.LogInfo("读取配屏信息成功,但result.Data为空!!!");
                        IsShowLoading = IsGettingPorts;
                        IsGettingScreenConfig = false;
                        return;
                    }
                    NLogHelper.LogInfo("读取配屏信息：" + JsonConvert.SerializeObject(result.Data.ScreenAttributes[0]));
                    var screenInfo = result.Data.ScreenAttributes[0];
                    // Screen type 2 is not read back. The canvas handles that case, all port loads
                    // are zeroed and an error is shown.
                    if (screenInfo.ScreenType == 2)
                    {
                        NLogHelper.LogInfo("[LEDScreenConfigTrace] GetScreenInfo complex screen, skip topology init sn=" + Device?.Sn + " caller=" + caller);
                        MainViewMode.ApplyComplexScreenUnsupportedReadback();
                        ResetAllPortLoadPercent();
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenConfig_ComplexScreenReadBackUnsupported"), Common.Enum.ResultType.Error);
                        IsShowLoading = IsGettingPorts;
                        IsGettingScreenConfig = false;
                        NLogHelper.LogInfo("[LEDScreenConfigTrace] GetScreenInfo callback end caller=" + caller + " sn=" + Device?.Sn);
                        return;
                    }
                    var scanInfos = screenInfo.ScanInfos;
                    // Only the first screen's cabinets are loaded; the canvas is cleared and its
                    // selection dropped before they are added.
                    MainViewMode.Cabniets.Clear();
                    MainViewMode.CabnietSelected = null;
                    foreach (var scanInfo in scanInfos)
                    {
                        // Values are narrowed to the canvas field types, and grid positions become
                        // canvas coordinates: LocationX = ColIndex × GridWidthHeight. Example:
                        // column 3 with a grid size of 40 gives 120.
                        MainViewMode.Cabniets.Add(new CabnietData()
                        {
                            ConnectIndex = (short)scanInfo.ConnectIndex,
                            Height = (ushort)scanInfo.Height,
                            PortIndex = (byte)scanInfo.PortIndex,
                            Width = (ushort)scanInfo.Width,
                            X = (ushort)scanInfo.X,
                            Y = (ushort)scanInfo.Y,
                            RowIndex = scanInfo.RowIndex,
                            ColIndex = scanInfo.ColIndex,
                            LocationX = scanInfo.ColIndex * MainViewMode.GridWidthHeight,
                            LocationY = scanInfo.RowIndex * MainViewMode.GridWidthHeight
                        });
                    }
                    if (result.Data.ScreenLimit != null)
                    {
                        // A missing or non-positive port width limit becomes 0, which turns off
                        // the per-port check in OnSendToHWCommand.
                        MainViewMode.SinglePortOverLoad = result.Data.ScreenLimit.MaxPortWidth > 0 ? result.Data.ScreenLimit.MaxPortWidth : 0;
                        if (result.Data.ScreenLimit.MaxTotalWidth > 0)
                        {
                            // The total width limit is the device limit when positive, otherwise
                            // the device MaxWidth, otherwise 4096.
                            _maxWidth = result.Data.ScreenLimit.MaxTotalWidth;
                        }
                        else
                        {
                            _maxWidth = Device == null || Device.MaxWidth == 0 ? 4096 : Device.MaxWidth;
                        }
                    }
                    else
                    {
                        MainViewMode.SinglePortOverLoad = 0;
                        _maxWidth = Device == null || Device.MaxWidth == 0 ? 4096 : Device.MaxWidth;
                    }
                    MainViewMode.ReadBackDraw(screenInfo.XCount, screenInfo.YCount);
                    // The demo device computes load from the cabinets just read. Real devices ask
                    // the canvas to refresh load once the loading flags are updated.
                    if (IsDemoModeDevice)
                    {
                        ApplyDemoPortsLoadToUi(DemoPortLoadCalculator.CalculateFromScanInfos(scanInfos));
                    }
                    else
                    {
                        needSetPortLoad = true;
                    }
                    if (PortItems?.Count > 0)
                    {
                        // The first row is selected after every readback, which also moves the
                        // canvas selection to its master port.
                        PortSelectedUpdate(PortItems[0], true);
                    }
                }
                else
                {
                    NLogHelper.LogInfo($"[LEDScreenConfigTrace] GetScreenInfo FAIL caller={caller} sn={Device?.Sn} code={result?.Code} msg={result?.Message}");
                    NLogHelper.LogInfo("读取配屏信息失败!!!GetScreenConfigInfo()");
                }
                IsShowLoading = IsGettingPorts;
                IsGettingScreenConfig = false;
                if (needSetPortLoad)
                {
                    // Runs after IsGettingScreenConfig has been cleared and loading updated.
                    MainViewMode.SetPortLoadPercent();
                }
                NLogHelper.LogInfo("[LEDScreenConfigTrace] GetScreenInfo callback end caller=" + caller + " sn=" + Device?.Sn);
            });
        }
        #endregion

        #region 数据统计-下发配屏结果
        private BackupPortsInfo BackupInfoConvert()
        {
            // Adds one entry per master with IsMainPort true, then its backup with BelongMainPort
            // set to the master number. Example: row (1, 5) gives 1 as main and 5 belonging to 1.
            // All numbers are one-based.
            BackupPortsInfo backupPortsInfo = new BackupPortsInfo();
            for (int i = 0; i < PortItems.Count; i++)
            {
                var item = new BackupPortInfo();
                item.portNO = PortItems[i].MasterPortInt;
                item.IsMainPort = true;
                backupPortsInfo.RedundancyPortsInfoList.Add(item);

                if (PortItems[i].HaveSlavePort)
                {
                    var item_bak = new BackupPortInfo();
                    item_bak.portNO = PortItems[i].SlavePortInt;
                    item_bak.IsMainPort = false;
                    item_bak.BelongMainPort = PortItems[i].MasterPortInt;
                    backupPortsInfo.RedundancyPortsInfoList.Add(item_bak);
                }
            }
            return backupPortsInfo;
        }

        private void TrackScreenTopologyApply(bool success, string reason = "", string value = "")
        {
            // Reports the outcome of a topology send for the current device with an optional
            // reason and value.
            Brireria.UI.MonitorControl.Helper.MonitorControlTrackingUtil.TrackDeviceAction(
                TerminalControlOperationType.SetScreenConfigInfo,
                Device,
                success,
                value,
                reason);
        }
        #endregion

        #region 显示控制

        /// <summary>
        /// 显示控制方式改变
        /// </summary>
        /// <param name="obj">The object.</param>
        private void OnDisplayControlCommoand(string obj)
        {
            // The parameter is a number in string form; a non-numeric string makes Convert.ToInt32
            // throw FormatException.
            var type = (DisplayTetsType)Convert.ToInt32(obj);
            UpdateDisplayTypeUI(type);
        }
        #endregion

        #region 屏体-光编光
        /// <summary>
        /// 点击光编光单选按钮
        /// </summary>
        /// <param name="obj">true or false</param>
        private void OnZoomCloseCommoand(string obj)
        {
            // The argument is not used. Video version 2 devices get SetVideoZoom(-1). Older ones
            // have their HDMI configuration read, its IsScale cleared and the configuration
            // written back.
            if (Device is null) return;
            if (Device.SFConfig.ConfigInfo.VideoSource.VideoVersion2)
            {
                VideoSourceService.Instance.SetVideoZoom(-1, (result) =>
                {
                    if (result != null && result.IsSuccess)
                    {
                        NLogHelper.LogInfo("SetZoomInfo set successful");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetSuccessTip"), Common.Enum.ResultType.Sucess);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                    }
                });
            }
            else
            {
                VideoSourceService.Instance.GetHDMIConfig((result) =>
                {
                    if (result != null && result.IsSuccess)
                    {
                        var tempConfigData = result.Data;
                        if (tempConfigData != null)
                        {
                            SetInputSourceModeV1(tempConfigData);
                            return;
                        }
                    }
                    NLogHelper.LogInfo("GetHDMIConfig Failed");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                });
            }
        }

        private void SetInputSourceModeV1(VideoSourceConfigData tempConfigData)
        {
            // Only IsScale changes; every other field is sent back as it was read.
            tempConfigData.IsScale = false;
            VideoSourceService.Instance.SetHDMIConfig(tempConfigData, (result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogInfo("SetHDMIConfig successful");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetSuccessTip"), Common.Enum.ResultType.Sucess);
                }
                else
                {
                    NLogHelper.LogInfo("SetHDMIConfig Failed");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                }
            });
        }

        #endregion      

        #region IRouterViewModelLifecycle
        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            // Remove-then-add keeps one subscription, and the current language is applied at once
            // so the combo names match it.
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            CommonAppConfig.AppLanguageChanged += LanguageChanged;
            LanguageChanged(this, CommonAppConfig.AppCurrentLanguage);
        }
        public void OnPageShow()
        {
        }
        public void OnPageHide()
        {
        }

        public bool CanNavigatedAway()
        {
            // Navigation away is never blocked.
            return true;
        }
        public void OnNavigatedAway()
        {
            // Language changes are not applied while the page is navigated away.
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
        }

        /// <summary>
        /// 界面释放
        /// </summary>
        public override void OnUnLoad()
        {
            // Port-load work stops first, so no debounced request posts during teardown.
            CancelPortLoadRequests();
            NLogHelper.LogInfo($"[LEDScreenConfigTrace] OnUnLoad sn={Device?.Sn}");
            CancelPendingPictureTestAfterBlackOpen();
            if (Device is not null && !string.IsNullOrEmpty(Device.Sn))
            {
                WebSocketManager.Instance.UnregisterTopicHandler(Device.Sn, MessageTopic.WsPortLoadInfo, "LEDScreen_port_load");
            }
            MessageCenter.MessageCenter.Instance.Unsubscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage);
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            MainViewMode.ResetAction -= ResetData;
            base.OnUnLoad();
            // Runs before the record is reset below, because it reads _displayControlRecord to
            // decide whether to restore.
            RestoreNormalDisplayOnExitIfNeeded();
            // With -1, the first DisplayControl assignment on the next load only records and sends
            // nothing.
            _displayControlRecord = -1; // 重置画面控制下拉框选中状态
        }
        #endregion
        #region ================退出前置，恢复正常显示
        /// <summary>
        /// if: 设备页面存在【页面显示】处于非【正常显示】，则先下发【正常显示】切换后
        /// 再发送【开始执行】
        /// </summary>
        /// <returns></returns>
        private async Task<bool> EnsureNormalDisplayWhenBlackScreen()
        {
            // Resolves false when the state cannot be read or a closed screen cannot be opened,
            // and true when the screen is not CLOSE or was opened. TrySetResult keeps a second
            // answer from throwing.
            var tcs = new TaskCompletionSource<bool>();
            ScreenStatusService.Instance.GetScreenState((result) =>
            {
                if (result == null || !result.IsSuccess || result.Data == null)
                {
                    NLogHelper.LogInfo($"配屏下发前获取屏幕状态失败。{result?.Code}==>{result?.Message}");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                    tcs.TrySetResult(false);
                    return;
                }

                if (!string.Equals(result.Data.Status, nameof(StatusModel.CLOSE), StringComparison.OrdinalIgnoreCase))
                {
                    tcs.TrySetResult(true);
                    return;
                }

                DisplayControlService.Instance.SetBlackScreenValue(true, (a) =>
                {
                    if (a == null || !a.IsSuccess)
                    {
                        NLogHelper.LogInfo($"配屏下发前恢复正常显示失败。{a?.Code}==>{a?.Message}");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Error);
                        tcs.TrySetResult(false);
                        return;
                    }
                    // Moves the combo box to normal display without sending anything.
                    SyncDisplayControlToNormalWithoutSending();
                    NLogHelper.LogInfo("配屏下发前检测到黑屏，已恢复正常显示。");
                    tcs.TrySetResult(true);
                });
            });
            return await tcs.Task;
        }

        private void SyncDisplayControlToNormalWithoutSending()
        {
            // Writing the field bypasses the setter's send. The record moves to 0 so later picks
            // compare against normal, and PropertyChanged is raised so the view follows. Without a
            // normal entry nothing changes.
            var normalOption = DisplayControlList?.FirstOrDefault(x => x.Value == 0);
            if (normalOption == null)
            {
                return;
            }
            _displayControl = normalOption;
            _displayControlRecord = normalOption.Value;
            RaisePropertyChanged(nameof(DisplayControl));
        }

        /// <summary>
        /// 若界面退出，且当前仍处于黑屏或纯色自测，则下发正常显示，避免离开后设备一直停在自检画面。
        /// </summary>
        private void RestoreNormalDisplayOnExitIfNeeded(DeviceModel? targetDevice = null)
        {
            // Acts only after black screen (2) or the test screen (3) was chosen on this page.
            if (_displayControlRecord != 2 && _displayControlRecord != 3)
            {
                return;
            }

            // During a device switch the caller passes the old device, because Device is replaced
            // only afterwards.
            var device = targetDevice ?? Device;
            if (device == null)
            {
                return;
            }

            NLogHelper.LogInfo($"配屏界面退出/切设备，页内画面控制为{_displayControlRecord}，恢复正常显示。sn={device.Sn}");

            // Repositories are built for this device so both commands are addressed to it.
            var repositories = new DeviceControlRepositories(device);
            var displayControlRepo = repositories.DisplayControlRepository;
            var screenStatusRepo = repositories.ScreenStatusRepository;

            if (displayControlRepo == null)
            {
                NLogHelper.LogInfo($"配屏界面退出/切设备，DisplayControlRepository 为空。sn={device.Sn}");
                return;
            }

            // The test is closed first, and the screen state is set to NORMAL only if that
            // succeeds. Failures are only logged and nothing is shown to the user.
            displayControlRepo.CloseTest((result) =>
            {
                if (result == null || !result.IsSuccess)
                {
                    NLogHelper.LogInfo($"配屏界面退出/切设备，关闭自测失败。sn={device.Sn} {result?.Code}==>{result?.Message}");
                    return;
                }

                if (screenStatusRepo == null)
                {
                    NLogHelper.LogInfo($"配屏界面退出/切设备，ScreenStatusRepository 为空。sn={device.Sn}");
                    return;
                }

                // The status is sent as the upper-case name of StatusModel.NORMAL.
                var data = new ScreenStatusData()
                {
                    Status = StatusModel.NORMAL.ToString().ToUpper()
                };
                screenStatusRepo.SetScreenState(data, (setResult) =>
                {
                    if (setResult == null || !setResult.IsSuccess)
                    {
                        NLogHelper.LogInfo($"配屏界面退出/切设备，恢复正常显示失败。sn={device.Sn} {setResult?.Code}==>{setResult?.Message}");
                    }
                });
            });
        }
        #endregion
    }
}
