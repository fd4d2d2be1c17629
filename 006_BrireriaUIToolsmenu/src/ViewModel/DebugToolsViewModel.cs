/*
 * Backs the debug tools page: it holds the switches and progress values for downloading device
 * logs, the 4G log recording and software operation state, and a per-device real-time log viewer.
 * The constructor sets the starting flags, builds the duration choices and subscribes to the
 * message center and to the static language-change event. Real-time log settings live in one
 * DeviceRealTimeLogState per device serial number, and every RealTimeLog* property reads and
 * writes whichever state GetOrCreateDeviceState last made current. The log view is a FlowDocument
 * that GenerateFormattedDocument rebuilds in full whenever the filter or search changes. Between
 * rebuilds, ProcessPendingLogs drains queued entries under _updateLock and appends them through
 * AppendLogToDocument on the UI thread.
 */
using Base.MessageCenter;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Device.RealTimeLog;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Bll.Device;
using System.Linq;
using Brireria.Bll.Device.Control;
using System.Security.Policy;
using IODirectory = System.IO.Directory;
using IOPath = System.IO.Path;
using Brireria.Base.Network.Http;
using Brireria.Core.Device.Control.Tools.Model;
using System.Net;
using System.Threading;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Network;
using Brireria.UI.Common.Converters;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        public const string ResetToLogFileTabParameterKey = "ResetToLogFileTab";

        #region 属性
        private bool _suppressLoginPromptForLogDownloadEntry = false;

        private brireria.Core.Device.Model.Device.DeviceModel _currentDeviceModel;

        private bool _hasSelectedDevice;

        /// <summary>
        /// Relative pack-URI path to a XAML view in the UI.Device assembly. It is a settable public
        /// property, so a caller can point it at another view.
        /// </summary>
        public string NeedUpdatePate { get; set; } = "/UI.Device;component/View/ScreenNeedUpdate.xaml";

        private string _softlogFullPath = "";
        private string _logPath = "";

        private string _syslogFullPath = "";

        private string _ViplexExpresslogFullPath = "";


        private bool _isSupport = false;
        /// <summary>
        /// The setter has no equality check, so every assignment re-raises the overlay, restriction
        /// and per-log-type download-enabled notifications, even when the value is the same.
        /// </summary>
        public bool IsSupport
        {
            get { return _isSupport; }
            set
            {
                _isSupport = value;
                RaisePropertyChanged("IsSupport");
                RaisePropertyChanged("ShouldShowNotSupportOverlay");
                RaisePropertyChanged("IsRestrictedLogDevice");
                RaisePropertyChanged("IsSystemLogDownloadEnabled");
                RaisePropertyChanged("IsRunningLogDownloadEnabled");
                RaisePropertyChanged("IsProgramProtocolDownloadEnabled");
                RaisePropertyChanged("IsSelfCheckReportDownloadEnabled");
                RaisePropertyChanged("IsPlayLogDownloadEnabled");
            }
        }

        private bool _isSupportConfig485 = false;
        public bool IsSupportConfig485
        {
            get { return _isSupportConfig485; }
            set
            {
                _isSupportConfig485 = value;
                RaisePropertyChanged("IsSupportConfig485");
            }
        }


        private bool _isHighLevelLogin;
        public bool IsHighLevelLogin
        {
            get => _isHighLevelLogin;
            // Unlike IsSupport, this goes through SetProperty. It is seeded from CommonAppConfig
            // in the constructor and updated by OnIsHighLevelLoginMessage.
            set => SetProperty(ref _isHighLevelLogin, value);
        }

        private bool _isSelectedLogfile;
        public bool IsSelectedLogfile
        {
            get => _isSelectedLogfile;
            set => SetProperty(ref _isSelectedLogfile, value);
        }

        private DebugToolsTab _activeTab;
        public DebugToolsTab ActiveTab
        {
            get => _activeTab;
            // The setter is private, so only code inside this class can switch tabs.
            private set
            {
                // The overlay and select-screen notifications are raised only when SetProperty
                // reports a change. Setting the same tab again leaves them alone.
                if (SetProperty(ref _activeTab, value, true))
                {
                    RaisePropertyChanged("ShouldShowNotSupportOverlay");
                    RaisePropertyChanged("ShowPleaseSelectScreen");
                }
            }
        }

        private bool _isDebugADBChecked;
        
        private bool _isDebug485Checked;

        private bool _isDebugPlayServiceChecked;

        
        private bool _isdownLoadingsoftLog;
        
        private int _downLoadingSoftPercent;

        private bool _isdownLoadingSysLog;

        private int _downLoadingSysPercent;

        private bool _isdownLoadingViplexExpressLog;

        private int _downLoadingViplexExpressPercent;

        /// <summary>
        /// These download selections all start as true, so each of these log kinds is ticked until
        /// the user clears it.
        /// </summary>
        private bool _isDownLoadSysLog = true;

        private bool _isDownLoadRunningLog = true;

        private bool _isDownLoadViplexLog = true;

        private bool _isDownLoadProgramProtocol = true;

        /// <summary>
        /// Program protocol support starts as true, while self-check report and 4G log support
        /// start as false.
        /// </summary>
        private bool _isSupportDownLoadProgramProtocol = true;

        private bool _isSupportDownLoadSelfCheckReport;

        private bool _isSupportFourGLog;

        private bool _isDownLoadFourGLog = true;

        /// <summary>
        /// Recording length in minutes. The selectable durations are the three entries built by
        /// RefreshFourGLogDurationList.
        /// </summary>
        private int _fourGLogDuration = 1;

        /// <summary>
        /// The localized labels shown in the duration picker. The list is rebuilt in place so
        /// bindings keep the same collection instance.
        /// </summary>
        private ObservableCollection<string> _fourGLogDurationList = new ObservableCollection<string>();

        /// <summary>
        /// Raised on the UI thread after ProcessPendingLogs appends at least one entry. Subscribers
        /// can use it to scroll or redraw the log view.
        /// </summary>
        public event EventHandler LogAppended;

        private string partialRefresh;

        public DebugToolsViewModel() : base(false)
        {
            IsDownLoadingSoftLog = false;
            DownLoadingSoftPercent = 0;
            IsDownLoadingSysLog = false;
            DownLoadingSysPercent = 0;
            // Assigned to the backing field directly, so no change notification is raised during
            // construction.
            _programProtocolDisplayName = "节目协议";
            GetHardwaireLogDownloadConfig();
            InitializeProgramListView();
            _deviceApkInstallingStatus = new Dictionary<string, bool>();
            _deviceSoftwareOperatingStatus = new Dictionary<string, bool>();
            // Task status changes from the download task center are delivered at DataBind
            // dispatcher priority.
            MessageCenter.Instance.Subscribe("DownLoadTaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged, false, System.Windows.Threading.DispatcherPriority.DataBind, MessageDispatchMode.Default);
            // 页面在高级登录之后才创建时，从登录记下的状态开始；之后由 IsHighLevelLoginMessage 更新
            IsHighLevelLogin = global::Config.CommonAppConfig.IsHighLevelLogin;
            // From here on, login level changes arrive through this message and are handled by
            // OnIsHighLevelLoginMessage, which may also force the log file tab.
            MessageCenter.Instance.Subscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage, true, System.Windows.Threading.DispatcherPriority.DataBind, MessageDispatchMode.Default);
            // The static event holds a reference to this instance for as long as the handler stays
            // attached.
            global::Config.CommonAppConfig.AppLanguageChanged += OnLanguageChanged;
            // Called after the language subscription so that the list starts with labels in the
            // current language.
            RefreshFourGLogDurationList();
        }

        /// <summary>
        /// Rebuilds the three duration labels (1, 3 and 5 minutes) from resources and falls back to
        /// the Chinese text when a key is missing. The current index is saved first and written
        /// back afterwards, so a selection of 2 is still 2 after a language change. An index below
        /// 0, or at or beyond FourGLogDurationValues.Length, such as -1, is reset to 0.
        /// </summary>
        private void RefreshFourGLogDurationList()
        {
            int idx = FourGLogDurationIndex;

            if (idx < 0 || idx >= FourGLogDurationValues.Length)
            {
                idx = 0;
            }

            FourGLogDurationList.Clear();
            FourGLogDurationList.Add(ResourceDictionaryManager.GetResource("FourGLog_Duration1", null) ?? "1分钟");
            FourGLogDurationList.Add(ResourceDictionaryManager.GetResource("FourGLog_Duration3", null) ?? "3分钟");
            FourGLogDurationList.Add(ResourceDictionaryManager.GetResource("FourGLog_Duration5", null) ?? "5分钟");

            // Clearing the collection happens before this write. Assigning the index again
            // re-applies the selection against the new labels.
            FourGLogDurationIndex = idx;
        }

        /// <summary>
        /// Any message whose Data is not a bool is ignored. Dropping out of high-level login while
        /// another tab is open forces the log file tab, and the log file tab's data is then
        /// refreshed. For example, with Data = false and IsSelectedLogfile = false, the handler
        /// sets IsSelectedLogfile to true and then calls RefreshLogTabData.
        /// </summary>
        private void OnIsHighLevelLoginMessage(object sender, MessageEventArgs e)
        {
            if (e.Data is bool isHighLevel)
            {
                IsHighLevelLogin = isHighLevel;
                if (!IsHighLevelLogin && !IsSelectedLogfile)
                {
                    IsSelectedLogfile = true;
                }
                if (IsSelectedLogfile)
                {
                    RefreshLogTabData();
                }
            }
        }
        #endregion

        #region
        #region 4G日志下载相关

        private const string LogDownloadTraceTag = "[LogDownloadTrace]";

        private const int FourGLog_ErrorCode_SpaceInsufficient = 20;

        private int _fourGLogDurationIndex = 0;

        private bool _isRecordingFourGLog = false;

        private bool _canDownloadFourGLog = false;

        private bool _isFourGLogDownloadVisible = false;

        private System.Windows.Threading.DispatcherTimer _fourGLogCountdownTimer;
        private DateTime _fourGLogRecordStartTime;
        private int _fourGLogRecordTotalSeconds;
        private int _fourGLogRemainingSeconds;

        private string _fourGLogCountdown = "";

        private string _currentFourGLogTaskId;

        private bool _canDownloadProgramProtocol = false;
        private bool _canUseDeviceSSH = false;
        private bool _canUseDeviceFileManager = false;

        #endregion
        #endregion

        #region 软件操作
        private Dictionary<string, bool> _deviceApkInstallingStatus;
        private Dictionary<string, bool> _deviceSoftwareOperatingStatus;

        private bool _validDevice;

        /// <summary>
        /// Shared singleton instance that is held for the life of this view-model.
        /// </summary>
        private readonly UpgradeService _upgradeService = UpgradeService.Instance;

        /// <summary>
        /// Debouncer created with a 300 ms interval for the search input.
        /// </summary>
        private readonly DispatcherDebouncer _searchDebouncer = new DispatcherDebouncer(TimeSpan.FromMilliseconds(300));

        private ObservableCollection<Brireria.Core.Device.Control.Tools.Model.InstalledAppInfo> _programList = new ObservableCollection<Brireria.Core.Device.Control.Tools.Model.InstalledAppInfo>();

        private ICollectionView _programListView;

        private Brireria.Core.Device.Control.Tools.Model.InstalledAppInfo _selectedProgram;

        private string _searchText = string.Empty;

        private string _apkFile = string.Empty;

        #endregion

        #region fourgLogProperty
        private const int MaxLogCount = 10000;
        /// <summary>
        /// Real-time log state per device, keyed by serial number. Entries are created on demand by
        /// GetOrCreateDeviceState, so switching devices keeps each device's IP, port, filter,
        /// keyword and logs.
        /// </summary>
        private Dictionary<string, DeviceRealTimeLogState> _deviceStates = new Dictionary<string, DeviceRealTimeLogState>();
        /// <summary>
        /// Guards _pendingLogs, which ProcessPendingLogs reads from a timer callback thread rather
        /// than the UI thread.
        /// </summary>
        private readonly object _updateLock = new object();
        private readonly List<RealTimeLogEntry> _pendingLogs = new List<RealTimeLogEntry>();
        private System.Threading.Timer _updateTimer;
        private const int BatchUpdateIntervalMs = 100;
        private FlowDocument _formattedLogDocument;
        /// <summary>
        /// The number of entries currently rendered in the document. A full rebuild resets it to
        /// the filtered count, and each successful append adds one.
        /// </summary>
        private int _processedLogCount = 0;
        /// <summary>
        /// The state that every RealTimeLog* property uses. While it is null, the getters return
        /// defaults (empty text, port 8000, not running, type 0) and the setters do nothing and
        /// raise nothing.
        /// </summary>
        private DeviceRealTimeLogState _currentDeviceState;

        /// <summary>
        /// 获取是否支持实时日志
        /// </summary>

        public bool IsShowRealTimeLogTab
        {
            // False when no device is selected. Otherwise the answer comes from the device model's
            // own real-time log support check.
            get
            {
                var currentDevice = CurrentDeviceModel;
                if (currentDevice == null)
                {
                    return false;
                }
                return currentDevice.GetIsSupportRealTimeLog();
            }
        }

        /// <summary>
        /// 实时日志 - 本地IP
        /// </summary>
        public string RealTimeLogLocalIp
        {
            // Assigning a value before any device state exists is silently dropped, and no
            // notification is raised.
            get => _currentDeviceState?.LocalIp ?? string.Empty;
            set
            {
                if (_currentDeviceState != null)
                {
                    _currentDeviceState.LocalIp = value;
                    RaisePropertyChanged(nameof(RealTimeLogLocalIp));
                }
            }
        }

        /// <summary>
        /// 实时日志 - 端口
        /// </summary>
        public int RealTimeLogPort
        {
            // Values outside 1 to 65535 are ignored, so writing 0 or 70000 keeps the previous
            // port. The getter reports 8000 when no state exists.
            get => _currentDeviceState?.Port ?? 8000;
            set
            {
                if (value >= 1 && value <= 65535 && _currentDeviceState != null)
                {
                    _currentDeviceState.Port = value;
                    RaisePropertyChanged(nameof(RealTimeLogPort));
                }
            }
        }

        /// <summary>
        /// 实时日志 - 是否正在运行
        /// </summary>
        public bool IsRealTimeLogRunning
        {
            // StartButtonText is re-notified together with this property, so the button flips
            // between the stop and start captions.
            get => _currentDeviceState?.IsRunning ?? false;
            set
            {
                if (_currentDeviceState != null)
                {
                    _currentDeviceState.IsRunning = value;
                    RaisePropertyChanged(nameof(IsRealTimeLogRunning));
                    RaisePropertyChanged(nameof(StartButtonText));
                }
            }
        }

        /// <summary>
        /// 按钮文本（根据运行状态自动更新）
        /// </summary>
        public string StartButtonText
        {
            get
            {
                // The caption follows IsRealTimeLogRunning. The Chinese text is the fallback when
                // the resource key is missing.
                return IsRealTimeLogRunning ?
                    ResourceDictionaryManager.GetResource("Debugging_Stop", "停止") :
                    ResourceDictionaryManager.GetResource("Debugging_start", "开始");
            }
        }

        /// <summary>
        /// 实时日志 - 搜索关键词
        /// </summary>
        public string RealTimeLogSearchKeyword
        {
            // Each keyword change rebuilds the whole document so that highlights are recomputed
            // for every rendered entry.
            get => _currentDeviceState?.SearchKeyword ?? string.Empty;
            set
            {
                if (_currentDeviceState != null)
                {
                    _currentDeviceState.SearchKeyword = value;
                    RaisePropertyChanged(nameof(RealTimeLogSearchKeyword));
                    RefreshLogDisplay();
                }
            }
        }

        /// <summary>
        /// 实时日志 - 日志类型筛选
        /// 0=全部, 1=设备日志, 2=网络日志, 3=错误日志, 4=CMD命令日志, 5=系统日志
        /// </summary>
        public int RealTimeLogType
        {
            // Each change rebuilds the document. A value of 0 or any negative value shows all
            // entries. Values 1 to 5 select one type. Any other positive value maps to
            // (LogType)(-1), so only entries carrying that raw value would appear.
            get => _currentDeviceState?.LogType ?? 0;
            set
            {
                if (_currentDeviceState != null)
                {
                    _currentDeviceState.LogType = value;
                    RaisePropertyChanged(nameof(RealTimeLogType));
                    RefreshLogDisplay();
                }
            }
        }

        /// <summary>
        /// 富文本日志文档（FlowDocument，用于RichTextBox）
        /// </summary>
        public FlowDocument FormattedLogDocument
        {
            // Built lazily on first read. GenerateFormattedDocument assigns through the private
            // setter, so the first read itself raises PropertyChanged for this property.
            get
            {
                if (_formattedLogDocument == null)
                {
                    GenerateFormattedDocument();
                }
                return _formattedLogDocument;
            }
            private set
            {
                _formattedLogDocument = value;
                RaisePropertyChanged(nameof(FormattedLogDocument));
            }
        }

        /// <summary>
        /// 刷新实时日志选项卡的数据
        /// </summary>
        private void RefreshRealTimeLogTabData()
        {
            // Does nothing without a selected device. The state must be created first, because the
            // RealTimeLogLocalIp and RealTimeLogPort setters drop writes while _currentDeviceState
            // is null.
            if (CurrentDeviceModel == null)
            {
                return;
            }

            // 获取或创建当前设备的状态
            GetOrCreateDeviceState(CurrentDeviceModel.Sn);

            // 自动检测本地IP地址（优先选择与设备在同一网段的IP）
            string localIp = GetLocalIpInSameSubnet(CurrentDeviceModel.IpAddress);
            // IP choice falls through three levels: a local address on the device's subnet, then
            // the first address SystemInfoHelper reports, then the loopback address.
            if (!string.IsNullOrEmpty(localIp))
            {
                RealTimeLogLocalIp = localIp;
            }
            else
            {
                // 如果没有找到同一网段的IP，使用第一个可用的IP
                var ipAddresses = SystemInfoHelper.GetIpAddresses();
                if (ipAddresses != null && ipAddresses.Count > 0)
                {
                    RealTimeLogLocalIp = ipAddresses[0];
                }
                else
                {
                    RealTimeLogLocalIp = "127.0.0.1";
                }
            }

            // 如果端口为空，设置默认端口
            if (RealTimeLogPort == 0)
            {
                RealTimeLogPort = 8000;
            }
        }

        /// <summary>
        /// 获取或创建设备状态
        /// </summary>
        private DeviceRealTimeLogState GetOrCreateDeviceState(string sn)
        {
            // Besides returning the state, this makes it the current one. Every call therefore
            // switches which device the RealTimeLog* properties act on. A serial number that is
            // already present reuses its state. A null serial number makes the dictionary lookup
            // throw ArgumentNullException.
            if (!_deviceStates.TryGetValue(sn, out var state))
            {
                state = new DeviceRealTimeLogState
                {
                    SN = sn,
                    Port = 8000
                };
                _deviceStates[sn] = state;
            }
            _currentDeviceState = state;
            return state;
        }

        /// <summary>
        /// 保存当前设备的状态
        /// </summary>
        private void SaveCurrentDeviceState()
        {
            // Returns when there is no device or no current state. The getters read from
            // _currentDeviceState, so each assignment writes back the value the state already
            // holds.
            if (CurrentDeviceModel == null || _currentDeviceState == null)
            {
                return;
            }

            _currentDeviceState.LocalIp = RealTimeLogLocalIp;
            _currentDeviceState.Port = RealTimeLogPort;
            _currentDeviceState.IsRunning = IsRealTimeLogRunning;
            _currentDeviceState.LogType = RealTimeLogType;
            _currentDeviceState.SearchKeyword = RealTimeLogSearchKeyword;
        }

        /// <summary>
        /// 恢复设备状态到UI
        /// </summary>
        private void RestoreDeviceState(string sn)
        {
            // An empty or null serial number is ignored. Otherwise the device's state becomes
            // current, all bound properties are re-raised so the UI shows that device's values,
            // and the document is rebuilt from that device's logs.
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            var state = GetOrCreateDeviceState(sn);

            // 恢复UI绑定属性
            RaisePropertyChanged(nameof(RealTimeLogLocalIp));
            RaisePropertyChanged(nameof(RealTimeLogPort));
            RaisePropertyChanged(nameof(IsRealTimeLogRunning));
            RaisePropertyChanged(nameof(RealTimeLogType));
            RaisePropertyChanged(nameof(RealTimeLogSearchKeyword));

            // 刷新日志显示（会自动应用筛选和搜索条件）
            RefreshLogDisplay();

            // 如果该设备服务正在运行，重新注册并设置回调
            if (state.IsRunning && state.ServerInstance != null && CurrentDeviceModel != null)
            {
                // A device whose service is still running gets registered with the shared
                // RealTimeLogService again, and incoming entries are routed back to OnLogReceived.
                RealTimeLogService.Instance.RegisterDevice(CurrentDeviceModel.Sn, CurrentDeviceModel.IpAddress);
                RealTimeLogService.Instance.SetLogReceivedCallback(OnLogReceived);
            }
        }

        /// <summary>
        /// 获取与设备IP在同一网段的本机IP地址
        /// </summary>
        /// <param name="deviceIp">设备IP地址</param>
        /// <returns>与设备在同一网段的本机IP地址，如果没有找到则返回null</returns>
        private string GetLocalIpInSameSubnet(string deviceIp)
        {
            // Returns the first local address whose network, masked by its own interface's mask,
            // equals the device's address masked the same way. It returns null for blank or
            // unparsable input, for interfaces without a mask, when nothing matches, and when an
            // exception is logged.
            if (string.IsNullOrWhiteSpace(deviceIp))
            {
                return null;
            }

            try
            {
                if (!IPAddress.TryParse(deviceIp, out var parsedDeviceIp) || parsedDeviceIp == null)
                {
                    return null;
                }

                var nicInfos = SubnetHelper.GetNetworkInterfaceInfo();
                foreach (var (nicIp, nicSubnetMask) in nicInfos)
                {
                    if (nicSubnetMask == null)
                    {
                        continue;
                    }

                    if (IsInSameSubnet(parsedDeviceIp, nicIp, nicSubnetMask))
                    {
                        return nicIp.ToString();
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"获取与设备在同一网段的本地IP失败: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// 判断IP地址是否在同一网段
        /// </summary>
        private static bool IsInSameSubnet(IPAddress deviceIp, IPAddress nicIp, IPAddress nicSubnetMask)
        {
            // Compares the first four bytes of each address after ANDing them with the mask. For
            // example, with a last mask byte of 0, last bytes of 50 and 10 both become 0 and the
            // addresses count as one network. An address with fewer than four bytes throws inside
            // the loop, which is logged and reported as false.
            try
            {
                byte[] deviceIpBytes = deviceIp.GetAddressBytes();
                byte[] nicIpBytes = nicIp.GetAddressBytes();
                byte[] maskBytes = nicSubnetMask.GetAddressBytes();

                byte[] deviceNetwork = new byte[4];
                byte[] nicNetwork = new byte[4];

                for (int i = 0; i < 4; i++)
                {
                    deviceNetwork[i] = (byte)(deviceIpBytes[i] & maskBytes[i]);
                    nicNetwork[i] = (byte)(nicIpBytes[i] & maskBytes[i]);
                }

                return deviceNetwork.SequenceEqual(nicNetwork);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"判断网段失败: {deviceIp} vs {nicIp}", ex);
                return false;
            }
        }

        /// <summary>
        /// 刷新日志显示（按筛选和搜索条件）
        /// </summary>
        private void RefreshLogDisplay()
        {
            // 重新生成文档
            _processedLogCount = 0;
            GenerateFormattedDocument();
        }

        /// <summary>
        /// 生成富文本格式的日志文档
        /// </summary>
        private void GenerateFormattedDocument()
        {
            // 确保在UI线程中创建FlowDocument，避免InvalidOperationException
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Kept so the code can tell whether an older document is being replaced. This
                // triggers the delayed collection at the end.
                var oldDocument = _formattedLogDocument;
                var document = new FlowDocument
                {
                    Background = new SolidColorBrush(Color.FromRgb(0, 0, 0)),
                    Foreground = new SolidColorBrush(Color.FromRgb(192, 192, 192)),
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 12,
                    LineHeight = 20
                };

                var paragraph = new System.Windows.Documents.Paragraph
                {
                    Margin = new Thickness(0)
                };

                // 获取过滤后的日志（适配新线程模型：RealTimeLogEntry）
                var logsToDisplay = (_currentDeviceState?.Logs ?? new ObservableCollection<RealTimeLogEntry>())
                    .Where(log =>
                    {
                        // 按日志类型筛选
                        int logType = _currentDeviceState?.LogType ?? 0;
                        // Uses the same mapping of numbers to types as AppendLogToDocument. The
                        // two must stay in step, or live appends and full rebuilds will show
                        // different sets of entries.
                        if (logType > 0)  // 0=全部，>0表示筛选到具体类型
                        {
                            Brireria.Bll.Device.RealTimeLog.LogType expectedType = logType switch
                            {
                                1 => Brireria.Bll.Device.RealTimeLog.LogType.设备日志,
                                2 => Brireria.Bll.Device.RealTimeLog.LogType.网络日志,
                                3 => Brireria.Bll.Device.RealTimeLog.LogType.错误日志,
                                4 => Brireria.Bll.Device.RealTimeLog.LogType.CMD命令日志,
                                5 => Brireria.Bll.Device.RealTimeLog.LogType.系统日志,
                                _ => (Brireria.Bll.Device.RealTimeLog.LogType)(-1)
                            };

                            if (log.Type != expectedType)
                            {
                                return false;
                            }
                        }

                        return true;
                    })
                    .ToList();

                string searchKeyword = _currentDeviceState?.SearchKeyword ?? string.Empty;

                // 批量添加日志（适配新线程模型：直接处理已解析的消息）
                for (int i = 0; i < logsToDisplay.Count; i++)
                {
                    string logMessage = logsToDisplay[i].Message; // 直接使用已解析的消息

                    // 根据搜索关键字决定是否高亮
                    bool isSearchHighlight = !string.IsNullOrWhiteSpace(searchKeyword) &&
                                            logMessage.Contains(searchKeyword, StringComparison.OrdinalIgnoreCase);

                    // 消息文本使用浅灰色，只有系统消息（设备已连接/断开）使用绿色/红色
                    System.Windows.Media.Brush textBrush = new SolidColorBrush(Color.FromRgb(192, 192, 192)); // 默认浅灰色
                    // Connection messages are recognized both by their localized text and by the
                    // literal Chinese default. This covers entries recorded before and after a
                    // resource lookup. They are drawn green for connected and red for
                    // disconnected, and everything else is light grey.
                    if (logMessage == ResourceDictionaryManager.GetResource("RealTimeLog_System_DeviceConnected", "设备已连接") ||
                        logMessage == "设备已连接") // 系统消息默认值（来源解析之前）
                    {
                        textBrush = Brushes.Green;
                    }
                    else if (logMessage == ResourceDictionaryManager.GetResource("RealTimeLog_System_DeviceDisconnected", "设备已断开") ||
                             logMessage == "设备已断开") // 系统消息默认值（来源解析之前）
                    {
                        textBrush = Brushes.Red;
                    }

                    if (isSearchHighlight)
                    {
                        // 高亮消息（背景为绿色）
                        var searchRun = new Run(logMessage)
                        {
                            Background = Brushes.Green,  // 背景：绿色
                            Foreground = textBrush
                        };
                        paragraph.Inlines.Add(searchRun);
                    }
                    else
                    {
                        // 普通显示（不显示行号）
                        var run = new Run(logMessage)
                        {
                            Foreground = textBrush
                        };
                        paragraph.Inlines.Add(run);
                    }

                    // 每行后面添加换行符（除了最后一行）
                    if (i < logsToDisplay.Count - 1)
                    {
                        paragraph.Inlines.Add(new Run(Environment.NewLine));
                    }
                }

                document.Blocks.Add(paragraph);
                // The setter raises PropertyChanged, so a bound RichTextBox picks up the new
                // document.
                FormattedLogDocument = document;
                _processedLogCount = logsToDisplay.Count;

                // When a previous document existed, a background task waits one second and then
                // requests an optimized collection of all generations.
                if (oldDocument != null)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        System.Threading.Thread.Sleep(1000);

                        // 强制GC
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
                    });
                }
            });
        }

        /// <summary>
        /// 批量处理待更新的日志（适配新线程模型：直接处理RealTimeLogEntry）
        /// </summary>
        private void ProcessPendingLogs(object state)
        {
            List<RealTimeLogEntry> logsToAdd;

            lock (_updateLock)
            {
                if (_pendingLogs.Count == 0)
                {
                    return;
                }

                logsToAdd = new List<RealTimeLogEntry>(_pendingLogs);
                _pendingLogs.Clear();
            }

            // 在UI线程中批量追加新日志到FlowDocument
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                bool hasNewLogs = false;
                foreach (var logEntry in logsToAdd)
                {
                    // 直接处理新日志（适配RealTimeLogEntry）
                    if (AppendLogToDocument(logEntry))
                    {
                        hasNewLogs = true;
                    }
                }

                // 触发事件通知UI更新
                if (hasNewLogs)
                {
                    LogAppended?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// 将单条日志追加到FlowDocument（适配新线程模型：直接处理RealTimeLogEntry）
        /// </summary>
        private bool AppendLogToDocument(RealTimeLogEntry logEntry)
        {
            if (_formattedLogDocument == null)
            {
                GenerateFormattedDocument();
                return false;
            }

            // 检查日志类型筛选
            int logType = _currentDeviceState?.LogType ?? 0;
            // The type filter repeats the one in GenerateFormattedDocument, so a live entry is
            // skipped exactly when a rebuild would leave it out.
            if (logType > 0)
            {
                Brireria.Bll.Device.RealTimeLog.LogType expectedType = logType switch
                {
                    1 => Brireria.Bll.Device.RealTimeLog.LogType.设备日志,
                    2 => Brireria.Bll.Device.RealTimeLog.LogType.网络日志,
                    3 => Brireria.Bll.Device.RealTimeLog.LogType.错误日志,
                    4 => Brireria.Bll.Device.RealTimeLog.LogType.CMD命令日志,
                    5 => Brireria.Bll.Device.RealTimeLog.LogType.系统日志,
                    _ => (Brireria.Bll.Device.RealTimeLog.LogType)(-1)
                };

                if (logEntry.Type != expectedType)
                {
                    return false; // 类型不匹配，跳过
                }
            }

            // 获取或创建最后一个段落
            System.Windows.Documents.Paragraph paragraph;
            // A rebuilt document always ends with one paragraph, so appends normally land here. If
            // that paragraph is empty, because the rebuild had no entries, the first appended
            // entry is preceded by a newline.
            if (_formattedLogDocument.Blocks.LastBlock is System.Windows.Documents.Paragraph lastParagraph)
            {
                paragraph = lastParagraph;
                // 添加换行
                paragraph.Inlines.Add(new Run(Environment.NewLine));
            }
            else
            {
                paragraph = new System.Windows.Documents.Paragraph { Margin = new Thickness(0) };
                _formattedLogDocument.Blocks.Add(paragraph);
            }

            // 检查搜索关键字
            string logMessage = logEntry.Message;
            string searchKeyword = _currentDeviceState?.SearchKeyword ?? string.Empty;
            bool isSearchHighlight = !string.IsNullOrWhiteSpace(searchKeyword) &&
                                    logMessage.Contains(searchKeyword, StringComparison.OrdinalIgnoreCase);

            // 消息文本使用浅灰色，只有系统消息（设备已连接/断开）使用绿色/红色
            System.Windows.Media.Brush textBrush = new SolidColorBrush(Color.FromRgb(192, 192, 192)); // 默认浅灰色
            if (logMessage == ResourceDictionaryManager.GetResource("RealTimeLog_System_DeviceConnected", "设备已连接") ||
                logMessage == "设备已连接") // 系统消息默认值（来源解析之前）
            {
                textBrush = Brushes.Green;
            }
            else if (logMessage == ResourceDictionaryManager.GetResource("RealTimeLog_System_DeviceDisconnected", "设备已断开") ||
                     logMessage == "设备已断开") // 系统消息默认值（来源解析之前）
            {
                textBrush = Brushes.Red;
            }

            // 添加日志文本（直接使用已解析的消息）
            var logRun = new Run(logMessage);
            if (isSearchHighlight)
            {
                logRun.Background = Brushes.Green;  // 搜索高亮
            }
            logRun.Foreground = textBrush;
            paragraph.Inlines.Add(logRun);

            _processedLogCount++;
            return true;
        }

        /// <summary>
        /// 开始/停止实时日志
        /// </summary>
        public ICommand StartRealTimeLogCommand
        {
            get
            {
                // Each read of the property creates a new command instance, and the command can
                // always execute.
                return new DelegateCommand<object>(OnStartRealTimeLog, (arg) => { return true; });
            }
        }

        private void OnStartRealTimeLog(object obj)
        {
            if (CurrentDeviceModel == null)
            {
                return;
            }

            // One command toggles the service: it starts when the service is not running and stops
            // when it is. Only starting is recorded with SettingsTrackingHelper.
            if (!IsRealTimeLogRunning)
            {
                // 启动服务
                SettingsTrackingHelper.Track(SettingsOperationType.启动日志);
                StartRealTimeLogService();
            }
            else
            {
                // 停止服务
                StopRealTimeLogService();
            }
        }

        /// <summary>
        /// 清空实时日志
        /// </summary>
        public ICommand ClearRealTimeLogCommand
        {
            get
            {
                // Like StartRealTimeLogCommand, each read creates a new always-executable command.
                return new DelegateCommand<object>(OnClearRealTimeLog, (arg) => { return true; });
            }
        }

        private bool _playServiceEnable;

        private bool _isSupportPlayLog;

        private bool _isDownLoadingPlayLog;

        private int _downLoadingPlayLogPercent;

        /// <summary>
        /// Like the other download selections, these two start as true.
        /// </summary>
        private bool _isDownLoadSelfCheckReport = true;

        private bool _isDownLoadPlayLog = true;

        private void OnClearRealTimeLog(object obj)
        {
            if (CurrentDeviceModel == null)
            {
                return;
            }

            // The confirmation is shown only when the dialog's DataContext is a
            // DialogBoxViewModel. Otherwise the command does nothing.
            DialogWindow dialog = new DialogWindow(true);
            var dataContext = dialog.DataContext as Brireria.UI.Device.ViewModel.DialogBoxViewModel;

            if (dataContext != null)
            {
                dataContext.SetDialogType(DialogType.Confirm);
                dataContext.Content = ResourceDictionaryManager.GetResource("Debugging_sureToClearLog", null);
                dataContext.ContentTip = string.Empty;
                dataContext.TipsVisibility = Visibility.Visible;

                // Clearing happens only on confirmation, and it affects every device's logs, not
                // just the selected one.
                dataContext.ConfirmCallback = () =>
                {
                    // 清空所有设备的日志（不仅仅是当前设备的）
                    ClearAllRealTimeLogs();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debugging_clearLogSuccess", null), ResultType.Succeed, 3);
                };
                dialog.ShowDialog();
            }
        }

        #region Program log download

        /// <summary>
        /// Set to a fixed label in the constructor before any download configuration is read.
        /// </summary>
        private string _programProtocolDisplayName = string.Empty;
        private string _currentPlayingProgramName = string.Empty;
        private string _savedProgramName = string.Empty;

        #endregion
        #endregion
    }
}
