/*
 * Backs a WPF device network page: for the device selected in the tree, it reads and writes wired
 * Ethernet settings, the device's access point (name, password, channel, isolation, power mode),
 * the Wi‑Fi switch and scanned networks, network detection addresses, and GPS data. Selecting a
 * device points the NetWorkService singleton at it and calls LoadData, whose loaders each start an
 * asynchronous request and fill bound properties from the callback. Most editable values also get
 * a "Back" copy; OnPropertyChanged, RefreshApApplyState and CheckBtnEnable compare edits with
 * these copies to decide whether an apply button is enabled. Apply commands send only what
 * changed, and ask for confirmation when IsSpecificConnection says the change touches the link
 * used to reach the device. A worker loop polls the Wi‑Fi list while IsTimerrunning is true, and a
 * tagged WebSocket handler pushes live GPS data until the device changes or the page unloads.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;
using NodaTime;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// The base constructor is given false. Device selection reaches this class only through the
    /// overridden OnTreeItemSelectChanged, which is the usual entry point for every load below.
    /// </summary>
    public class NetWorkPageVM : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 标识 NetWorkPageVM 注册的 WebSocket 主题处理器（防止误注销其他 VM 的处理器）
        /// </summary>
        private const string GpsWebSocketTag = "NetWorkPageVM";

        public bool IsNetworkPageVisible;

        /// <summary>
        /// Builds the DHCP, channel and AP power lists from fixed tables. Assigning ChannelList
        /// goes through its setter, so Channel and ChannelBack both start on the first (auto)
        /// channel entry before any device data arrives.
        /// </summary>
        public NetWorkPageVM() : base(false)
        {
            NLogHelper.LogDebug("网络控制VM构造");
            DHCPList = new ObservableCollection<MemberValue>(GetDHCPList());
            ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
            ApPowerModeList = new ObservableCollection<MemberValue>(GetApPowerModeType());
            WSGpsModel = new WSGpsInfo();
            // The field initializer creates the detection list without going through the
            // NetworkDetectInfoList setter, so the CollectionChanged handler must be attached here
            // by hand; later replacements through the setter attach it themselves.
            _networkDetectInfoList.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
        }

        /// <summary>
        /// 加载页面数据
        /// </summary>
        public void LoadData()
        {
            // Each loader below starts its own request and returns without waiting, so sections
            // fill in whatever order the device answers. OnTimeGetWifiList returns at once if
            // polling is already running, so calling LoadData again on a new selection does not
            // start a second loop.
            NLogHelper.LogDebug("网络控制初始化加载数据");
            LoadOnLineInfo();
            OnLoadFourG();
            onLoadAPInfo();
            OnLoadWIFI();
            OnTimeGetWifiList();
            LoadNetworkDetectInfo();
            LoadGPSInfo();
        }

        #region 选中设备
        private Bll.Model.Device.TreeItemModel _deviceModel;
        public Bll.Model.Device.TreeItemModel DeviceModel
        {
            get { return _deviceModel; }
            set { this.SetProperty(ref _deviceModel, value); }
        }

        protected override void OnTreeItemSelectChanged(Bll.Model.Device.TreeItemModel model)
        {
            var oldSn = (DeviceModel as Bll.Model.Device.TreeDeviceItemModel)?.DeviceModel.Sn;
            // The GPS handler of the previously shown device is removed before DeviceModel is
            // replaced, because the old serial is only reachable through the old DeviceModel.
            // Without this the old registration would stay alongside the one SubscribeGPSData adds
            // for the new device.
            UnregisterGpsWebSocketTopic(oldSn);

            NLogHelper.LogDebug($"选中变更了，网络控制，当前选中是:{model?.Name}");

            if (model is Bll.Model.Device.TreeDeviceItemModel treeDeviceItemModel)
            {
                DeviceModel = treeDeviceItemModel;
                // SetDeviceModel must come before LoadData: every loader talks to
                // NetWorkService.Instance, and SetAPInfo later compares that service's DeviceModel
                // by reference to detect a device switch.
                Bll.Device.NetWorkService.Instance.SetDeviceModel(treeDeviceItemModel.DeviceModel);
                this.LoadData();
            }
            else
            {
                NLogHelper.LogDebug($"选中分组，网络控制，不处理:{model?.Name}");
                DeviceModel = null;
                // Selecting a group clears DeviceModel and ends Wi‑Fi polling. The loop only
                // checks the flag at the top of each pass, so one more request and wait (up to
                // about five seconds) may still run.
                IsTimerrunning = false; //停止定时获取WIFI列表
            }
        }


        public override void OnUnLoad()
        {
            // Unloading removes this page's GPS handler for the current serial and stops polling;
            // DeviceModel itself is left as it is.
            var sn = (DeviceModel as Bll.Model.Device.TreeDeviceItemModel)?.DeviceModel.Sn;
            if (!string.IsNullOrEmpty(sn))
            {
                UnregisterGpsWebSocketTopic(sn);
            }

            base.OnUnLoad();
            NLogHelper.LogDebug("网络控制VM，卸载");
            IsTimerrunning = false; //停止定时获取WIFI列表
        }

        /// <summary>
        /// 取消注册 NetWorkPageVM 的 GPS 主题处理器（仅管理本 VM 的，不影响截图 VM）
        /// </summary>
        private static void UnregisterGpsWebSocketTopic(string? sn)
        {
            // A null or empty serial means nothing was registered, so there is nothing to remove.
            // Passing GpsWebSocketTag limits removal to handlers this class registered for that
            // serial and topic, leaving other handlers on the same topic in place.
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            WebSocketManager.Instance.UnregisterTopicHandler(
                sn,
                MessageTopic.WsMsgGPSInfo,
                GpsWebSocketTag);
        }
        #endregion
        #region 定时获取Wifi列表
        /// <summary>
        /// 是否正在定时获取WIFI列表
        /// </summary>
        public bool IsTimerrunning;

        /// <summary>
        /// 定时间隔，单位秒
        /// </summary>
        private static int _timersyscle = 5;

        /// <summary>
        /// 定时获取WIFI列表
        /// </summary>
        private void OnTimeGetWifiList()
        {
            // The check and the set together keep one loop per run of the flag: a second call
            // while the loop is alive returns here, and the loop ends only when IsTimerrunning is
            // cleared.
            if (IsTimerrunning)
            {
                return;
            }
            IsTimerrunning = true;
            // The polling runs on a worker through TaskAsyncHelper, so the synchronous
            // GetWifiListSync call blocks that worker and not the UI; the lambda returns true once
            // the flag has been cleared.
            TaskAsyncHelper.Run(() =>
            {
                while (IsTimerrunning)
                {
                    DateTime datetime = DateTime.Now;
                    // UpdateWiFiList marshals to the UI dispatcher itself, so it can be called
                    // directly from this worker. A null or failed result is only logged and the
                    // lists keep their previous contents.
                    var result = Bll.Device.NetWorkService.Instance.GetWifiListSync();

                    if (result != null && result.IsSuccess)
                    {
                        UpdateWiFiList(result.Data!.WifiList);
                        NLogHelper.LogDebug("获取WIFI列表接口返回【成功】:数量" + result.Data.WifiList.Count);
                    }
                    else
                    {
                        NLogHelper.LogDebug("获取WIFI列表接口返回【失败】" + result);
                    }

                    try
                    {
                        // The wait covers only what is left of the _timersyscle period, measured
                        // from the start of the request. Example: a request taking 1.3 s gives
                        // nums 1.3 and a wait of round(3.7 × 1000) = 3700 ms; a request taking 6 s
                        // skips the wait and the next request starts at once.
                        var nums = DateTime.Now.Subtract(datetime).TotalSeconds;
                        if (nums < _timersyscle)
                        {
                            Task.Delay((int)Math.Round((_timersyscle - nums) * 1000)).Wait();
                        }
                    }
                    catch (Exception)
                    {
                        // If the computed wait throws, the loop falls back to a full period so it
                        // never spins without pausing.
                        Task.Delay(_timersyscle * 1000).Wait();
                    }
                }
                return true;
            });
        }

        #endregion

        /// <summary>
        /// The base call raises the notification first; the checks below then recompute button
        /// state. The IsOnLineLoading and IsAPLoading guards stop read-back assignments, which also
        /// pass through here, from touching the Ethernet button or the AP apply button while a load
        /// is in progress.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);//界面上的参数发生变化
            if (IsOnLineLoading == false)
            {
                switch (e.PropertyName)
                {
                    case nameof(DHCPSelect):
                    case nameof(Ip):
                    case nameof(SubnetMask):
                    case nameof(Gateway):
                    case nameof(Dns):
                    case nameof(DnsT):
                        // With no backup nothing can be compared, so the button stays off. In
                        // static mode (Mvalue other than 0) a malformed Ip, mask or gateway
                        // disables it before any comparison. Otherwise each field is compared with
                        // the backup: (Mvalue == 0) is the DHCP flag as stored there, and Dns and
                        // DnsT are compared with the first and last backup DNS entries. Changing
                        // Ip away from the backup enables the button; changing it back disables it
                        // again.
                        if (EthernetConfigBack != null)
                        {
                            // 检查IP地址是否合法
                            if (DHCPSelect.Mvalue != 0 && (!ValidHelper.IsValidIPParam(Ip) || !ValidHelper.IsValidIPParam(SubnetMask) || !ValidHelper.IsValidIPParam(Gateway)))
                            {
                                IsOnLineBtnEnabled = false;
                            }
                            else
                            {
                                // 比较当前参数与备份参数，判断是否启用按钮
                                if ((DHCPSelect.Mvalue == 0) != EthernetConfigBack.DHCPEnabled ||
                                    Ip != EthernetConfigBack.IpAddress ||
                                    SubnetMask != EthernetConfigBack.SubnetMask ||
                                    Gateway != EthernetConfigBack.DefaultGateway ||
                                    Dns != EthernetConfigBack.Dns.First() ||
                                    DnsT != EthernetConfigBack.Dns.Last())
                                {
                                    IsOnLineBtnEnabled = true; // 参数不同，允许设置
                                }
                                else
                                {
                                    IsOnLineBtnEnabled = false; // 参数相同，禁用按钮
                                }
                            }
                        }
                        else
                        {
                            IsOnLineBtnEnabled = false; // 备份参数为空，禁用按钮
                        }

                        break;

                    default:
                        break;

                }
            }
            // Any edit to an AP account or power field recomputes the apply button through
            // RefreshApApplyState, which compares the edited values with their Back copies.
            if (IsAPLoading == false)
            {
                switch (e.PropertyName)
                {
                    case nameof(Name):
                    case nameof(PassWord):
                    case nameof(IsApWallOpen):
                    case nameof(IsAPOpen):
                    case nameof(Channel):
                    case nameof(ApPowerMode):
                        RefreshApApplyState();
                        break;

                    default:
                        break;

                }
            }
        }
        #region 有线

        public bool IsParamEnabled
        {
            get { return _isParamEnabled; }
            set { this.SetProperty(ref _isParamEnabled, value); }
        }
        private bool _isParamEnabled;


        public string? Ip
        {
            get { return _ip; }
            set { this.SetProperty(ref _ip, value); }
        }
        private string? _ip;


        public string? SubnetMask
        {
            get { return _subnetMask; }
            set { this.SetProperty(ref _subnetMask, value); }
        }
        private string? _subnetMask;


        public string? Gateway
        {
            get { return _gateway; }
            set { this.SetProperty(ref _gateway, value); }
        }
        private string? _gateway;


        public string? Dns
        {
            get { return _dns; }
            set { this.SetProperty(ref _dns, value); }
        }
        private string? _dns;

        /// <summary>
        /// Written only by LoadOnLineInfo: true when the read-back selects static addressing
        /// (Mvalue 1), false for DHCP.
        /// </summary>
        public bool IsIPEnabled
        {
            get { return _isIPEnabled; }
            set { this.SetProperty(ref _isIPEnabled, value); }
        }
        private bool _isIPEnabled;



        /// <summary>
        /// The Ip value from the last successful Ethernet read-back. IsSpecificConnection compares
        /// the device's connection address with it to guess the connection type when the device
        /// model has no IpBeans.
        /// </summary>
        private string? lastIP;

        public string? DnsT
        {
            get { return _dnsT; }
            set { this.SetProperty(ref _dnsT, value); }
        }
        private string? _dnsT;

        public bool IsSupportMultiDns
        {
            get { return _isSupportMultiDns; }
            set { this.SetProperty(ref _isSupportMultiDns, value); }
        }
        private bool _isSupportMultiDns;

        public bool IsOnLineBtnEnabled
        {
            get { return _isOnLineBtnEnabled; }
            set { this.SetProperty(ref _isOnLineBtnEnabled, value); }
        }
        private bool _isOnLineBtnEnabled = true;

        public bool IsOnLineBtnRotating
        {
            get { return _isOnLineBtnRotating; }
            set { this.SetProperty(ref _isOnLineBtnRotating, value); }
        }
        private bool _isOnLineBtnRotating;

        /// <summary>
        /// True while an Ethernet read-back is writing fields; OnPropertyChanged skips the Ethernet
        /// comparison during that time.
        /// </summary>
        public bool IsOnLineLoading
        {
            get => _isOnLineLoading;
            set => SetProperty(ref _isOnLineLoading, value);
        }
        private bool _isOnLineLoading;

        public bool IsOnLineError
        {
            get => _isOnLineError;
            set => SetProperty(ref _isOnLineError, value);
        }
        private bool _isOnLineError;

        public string OnLineErrorMsg
        {
            get => _OnLineErrorMsg;
            set => SetProperty(ref _OnLineErrorMsg, value);
        }
        private string _OnLineErrorMsg;


        public ObservableCollection<MemberValue> DHCPList
        {
            get { return _DHCPList; }
            set { this.SetProperty(ref _DHCPList, value); }
        }
        private ObservableCollection<MemberValue> _DHCPList;

        /// <summary>
        /// Mvalue 0 is the dynamic (DHCP) entry and 1 the static entry, as built by GetDHCPList;
        /// sending and comparison both use Mvalue == 0 as the DHCP flag.
        /// </summary>
        public MemberValue DHCPSelect
        {
            get { return _DHCPSelect; }
            set { this.SetProperty(ref _DHCPSelect, value); }
        }
        private MemberValue _DHCPSelect;

        /// <summary>
        /// A new DelegateCommand is built on every read of this property; it always allows
        /// execution.
        /// </summary>
        public ICommand DHCPGet
        {
            get { return new DelegateCommand<object>(OnDHCPGet, arg => { return true; }); }
        }

        EthernetConfiguration _ethernetConfig;
        public EthernetConfiguration EthernetConfig
        {
            get
            {
                return _ethernetConfig;
            }
            set
            {
                SetProperty(ref _ethernetConfig, value);
            }
        }

        EthernetConfiguration _ethernetConfigBack;
        /// <summary>
        /// The baseline for the Ethernet button. LoadOnLineInfo sets it to the cleaned read-back
        /// object and SetEthernetInfo replaces it with the configuration just sent once the device
        /// accepts it.
        /// </summary>
        public EthernetConfiguration EthernetConfigBack
        {
            get
            {
                return _ethernetConfigBack;
            }
            set
            {
                SetProperty(ref _ethernetConfigBack, value);
            }
        }

        /// <summary>
        /// Re-reads the wired settings, overwriting any unsent edits with the device's values.
        /// </summary>
        public void OnDHCPGet(object obj)
        {
            LoadOnLineInfo();
        }

        /// <summary>
        /// 加载有线连接信息
        /// </summary>
        private void LoadOnLineInfo()
        {
            // Without a selected device no request is made and the fields keep their previous
            // values.
            if (this.DeviceModel == null)
            {
                return;
            }
            IsOnLineError = false;
            OnLineErrorMsg = "";
            // The loading flag is raised before the request so that the field writes in the
            // callback do not run the comparison in OnPropertyChanged against a backup that is
            // being replaced.
            IsOnLineLoading = true;
            Bll.Device.NetWorkService.Instance.GetEthernetInfo((result) =>
            {
                // The callback hops onto a new task and then blocks on Dispatcher.Invoke, so all
                // field writes happen on the UI thread. The two flag writes after Invoke run on
                // that task only after the UI work has finished.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        NLogHelper.LogDebug("网络参数回读成功,tips:");
                        if (result != null && result.IsSuccess == true)
                        {
                            EthernetConfiguration? first = result.Data!.EthernetList.FirstOrDefault();
                            if (first != null)
                            {
                                NLogHelper.LogDebug("网络参数回读成功，绑定界面控件");

                                // Every field is first set to a placeholder and then to the real
                                // value below; an EthernetList with no entries leaves the fields
                                // untouched.
                                Ip = SubnetMask = Gateway = Dns = DnsT = "0.0.0.0";

                                // EthernetConfig and EthernetConfigBack point to the same object,
                                // so the cleaned values written back into first also become the
                                // backup the button logic compares against.
                                EthernetConfig = EthernetConfigBack = first;

                                // 显示前校验 + 清洗：first 的 IP 参数中非法或为空的项改为空字符串，
                                // 不会让非法值进入显示与备份。
                                var cleanedIp = ValidateIPv4OrEmpty(first.IpAddress, "first.IpAddress");
                                var cleanedSubnetMask = ValidateIPv4OrEmpty(first.SubnetMask, "first.SubnetMask");
                                var cleanedGateway = ValidateIPv4OrEmpty(first.DefaultGateway, "first.DefaultGateway");
                                // 清洗后回写，确保「备份 == 界面控件」（OnPropertyChanged 以 first.IpAddress 为基准）
                                first.IpAddress = cleanedIp;
                                // Writing the cleaned values into first makes the backup hold
                                // exactly what the controls show; an invalid value shows as an
                                // empty string in both, so it does not count as a user change.
                                first.SubnetMask = cleanedSubnetMask;
                                first.DefaultGateway = cleanedGateway;

                                // lastIP records the shown address for later connection-type
                                // guesses in IsSpecificConnection.
                                lastIP = Ip = cleanedIp;
                                SubnetMask = cleanedSubnetMask; Gateway = cleanedGateway;
                                // Dns gets the first array entry and DnsT the last, so a one-entry
                                // array fills both fields with the same server and an empty array
                                // gives two empty strings; each is cleaned like the addresses
                                // above.
                                Dns = ValidateIPv4OrEmpty(first.Dns.FirstOrDefault() ?? "", "first.Dns"); DnsT = ValidateIPv4OrEmpty(first.Dns.LastOrDefault() ?? "", "first.DnsT");
                                // DHCPList.First() is the dynamic entry (Mvalue 0) and Last() the
                                // static one (Mvalue 1), so the order set in GetDHCPList matters
                                // here.
                                DHCPSelect = first.DHCPEnabled ? DHCPList.First() : DHCPList.Last();

                                IsIPEnabled = DHCPSelect.Mvalue != 0;
                            }
                        }
                        else
                        {
                            IsOnLineError = true;
                            NLogHelper.LogDebug("获取有线失败");
                            // Code -1004 selects the ScreenCtl_GetNoResponse text; any other
                            // failure, including a null result, uses ScreenCtl_GetResponseError.
                            if (result?.Code == -1004)
                                OnLineErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                            else
                                OnLineErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                        }
                    });
                    // Loading is cleared before the button is forced off, so a freshly loaded page
                    // starts with nothing to apply even if a read-back value differs from the
                    // placeholder.
                    IsOnLineLoading = false;
                    IsOnLineBtnEnabled = false;
                });
            });
        }
        /// <summary>
        /// 显示前 IPv4 校验 + 清洗：
        /// - 为空/空白 → 返回 ""
        /// - 合法 IPv4 → 返回（Trim 后的）原值
        /// - 非法 → 返回 ""，保证非法值不会被显示、不会写入备份
        /// 不修改入参对象，也不写备份；调用方负责把返回值绑定到 UI 控件。
        /// </summary>
        private static string ValidateIPv4OrEmpty(string? value, string fieldName)
        {
            // Null, empty and whitespace-only input all give "". IPAddress.TryParse also accepts
            // shortened IPv4 forms such as a single number, and the method returns the trimmed
            // input rather than the normalised address; an IPv6 literal parses but fails the
            // InterNetwork check and gives "".
            if (string.IsNullOrWhiteSpace(value))
            {
                NLogHelper.LogWarn($"IPv4 格式校验失败：{fieldName} 为空或空白");
                return "";
            }
            var trimmed = value.Trim();
            if (!IPAddress.TryParse(trimmed, out var address)
                || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                NLogHelper.LogWarn($"IPv4 格式校验失败：{fieldName} 非 IPv4，value={value}");
                return "";
            }
            return trimmed;
        }

        public ICommand DHCPSet
        {
            get { return new DelegateCommand<object>(OnDHCPSet, arg => { return true; }); }
        }

        /// <summary>
        /// 有线系统设置
        /// </summary>
        public void OnDHCPSet(object obj)
        {
            // In static mode the IP, the mask and the gateway are validated in that order, and the
            // first failure shows its own message and sends nothing. In DHCP mode no validation
            // runs and the fields are sent as they are.
            if (DHCPSelect.Mvalue != 0)
            {
                // 校验IP地址
                if (!ValidHelper.IsValidIPParam(Ip))
                {
                    NLogHelper.LogDebug("IP参数不合法");
                    ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("ParameterError")
                        , ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_IP")),
                        ResultType.Error);
                    return;
                }
                // 校验掩码
                if (!ValidHelper.IsValidIPParam(SubnetMask))
                {
                    NLogHelper.LogDebug("子网掩码参数不合法");
                    ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("ParameterError")
                        , ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_Mask")),
                        ResultType.Error);
                    return;
                }
                // 校验网关
                if (!ValidHelper.IsValidIPParam(Gateway))
                {
                    NLogHelper.LogDebug("网关参数不合法");
                    ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("ParameterError")
                    , ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_Gateway")),
                        ResultType.Error);
                    return;
                }
            }

            // Both DNS values pass through StringHelper.FixIPAddressEmptySegments and are always
            // sent as a two-element array, primary first, so a single entered server still
            // produces two entries.
            string dnsPrimary = StringHelper.FixIPAddressEmptySegments(Dns);
            string dnsBackup = StringHelper.FixIPAddressEmptySegments(DnsT);
            var ethernetCfg = new EthernetListData(new List<EthernetConfiguration>
                    {
                        new EthernetConfiguration
                        {
                            // The DHCP flag is derived from the list choice: Mvalue 0 sends true,
                            // Mvalue 1 sends false.
                            DHCPEnabled = DHCPSelect.Mvalue == 0,
                            SubnetMask = SubnetMask,
                            IpAddress = Ip,
                            DefaultGateway = Gateway,
                            Dns = new string[]{dnsPrimary, dnsBackup}
                        }
                    });

            if (DeviceModel != null)
            {
                // When the device is reached over Ethernet, the change goes through a modal
                // confirmation; only the confirm callback sends, and cancelling only logs, leaving
                // the edited fields and the button as they were.
                if (IsSpecificConnection(0))
                {
                    ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                        () =>
                        {
                            SetEthernetInfo(ethernetCfg);
                        }, () =>
                        {
                            NLogHelper.LogDebug("用户取消有线");
                        });
                }
                else
                {
                    SetEthernetInfo(ethernetCfg);
                }
            }
            else
            {
                NLogHelper.LogDebug("未选中设备，无法设置网络参数");
            }
        }

        /// <summary>
        /// 设置有线网络信息
        /// </summary>
        /// <param name="ethernetCfg"></param>
        private void SetEthernetInfo(EthernetListData ethernetCfg)
        {
            // The button spins and is disabled for the whole request so a second click cannot send
            // again before the answer.
            IsOnLineBtnRotating = true;
            IsOnLineBtnEnabled = false;
            Bll.Device.NetWorkService.Instance.SetEthernetInfo(ethernetCfg, result =>
            {
                // The result is handled through InvokeAsync, so the UI thread updates flags and
                // shows messages without blocking the service callback.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsOnLineBtnRotating = false;
                    if (result != null && result.IsSuccess == true)
                    {
                        NLogHelper.LogDebug("设置有线成功");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"),
                        ResultType.Success);
                        // On success the sent configuration becomes the new baseline, so
                        // OnPropertyChanged finds no difference and the button stays off; on
                        // failure the button is turned back on so the same values can be retried.
                        EthernetConfigBack = ethernetCfg.EthernetList.First();
                    }
                    else
                    {
                        IsOnLineBtnEnabled = true;
                        NLogHelper.LogDebug("设置有线失败");
                        if (result?.Code == -1004)
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"),
                            ResultType.Error);
                        else
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"),
                        ResultType.Error);
                    }
                });
            });
        }


        public ICommand IPChangedCommand
        {
            get { return new DelegateCommand<object>(OnIPChanged, arg => true); }
        }

        /// <summary>
        /// Enables the Ethernet button without comparing to the backup; the new value is only
        /// logged.
        /// </summary>
        private void OnIPChanged(object obj)
        {
            //允许设置
            IsOnLineBtnEnabled = true;
            string newIp = obj.ToString();
            NLogHelper.LogDebug("新的IP地址是: " + newIp);
        }

        public ICommand MouseEnterCommand
        {
            get { return new DelegateCommand<ScrollViewer>(OnMouseEnter, arg => { return true; }); }
        }

        public ICommand MouseLeaveCommand
        {
            get { return new DelegateCommand<ScrollViewer>(OnMouseLeave, arg => { return true; }); }
        }

        private void OnMouseEnter(ScrollViewer scrollViewer)
        {
        }

        private void OnMouseLeave(ScrollViewer scrollViewer)
        {
        }

        /// <summary>
        /// Entry order is relied on elsewhere: LoadOnLineInfo picks First() for DHCP and Last() for
        /// static.
        /// </summary>
        public ObservableCollection<MemberValue> GetDHCPList()
        {
            return new ObservableCollection<MemberValue>
            {
                new MemberValue{Member = ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_DHCPdynamicsIP"),Mvalue = 0},
                new MemberValue{Member = ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_DHCPstaticIP"),Mvalue= 1}
            };
        }
        #endregion
        #region AP

        public bool PWDVisable
        {
            get { return _pwdVisable; }
            set { this.SetProperty(ref _pwdVisable, value); }
        }
        private bool _pwdVisable;


        /// <summary>
        /// A value whose trimmed UTF‑8 form is longer than 32 bytes is dropped without storing or
        /// notifying, so the previous name stays. Example: 32 ASCII characters (32 bytes) are
        /// accepted, while 11 CJK characters (3 bytes each, 33 bytes) are rejected. The untrimmed
        /// value is stored; OnApply trims it before sending.
        /// </summary>
        public string? Name
        {
            get { return _name; }
            set
            {
                if (Encoding.UTF8.GetBytes(value.Trim()).Length > 32)
                {
                    return;
                }
                this.SetProperty(ref _name, value);
            }
        }

        private string _name;
        /// <summary>
        /// Baseline for the AP name: set from the device read-back and, after a successful account
        /// set, from the name that was sent.
        /// </summary>
        public string NameBack
        {
            get { return _nameBack; }
            set { this.SetProperty(ref _nameBack, value); }
        }
        private string _nameBack;

        /// <summary>
        /// A value containing any character outside printable ASCII (space through tilde) is
        /// dropped whole and the previous password stays; the length and composition rules are
        /// checked later in OnApply.
        /// </summary>
        public string? PassWord
        {
            get { return _passWord; }
            set
            {
                if (RegexHelper.IsTryMatch(value, @"[^\u0020-\u007E]"))
                {
                    // 阻止显示后续值
                    return;
                }
                this.SetProperty(ref _passWord, value);
            }
        }
        private string? _passWord;
        public string? PassWordBack
        {
            get { return _passWordBack; }
            set { this.SetProperty(ref _passWordBack, value); }
        }
        private string? _passWordBack;

        /// <summary>
        /// Starts as true; each AP read-back then overwrites both this and IsAPOpenBack.
        /// </summary>
        public bool IsAPOpen
        {
            get { return _isAPOpen; }
            set { this.SetProperty(ref _isAPOpen, value); }
        }
        private bool _isAPOpen = true;
        public bool IsAPOpenBack
        {
            get { return _isAPOpenBack; }
            set { this.SetProperty(ref _isAPOpenBack, value); }
        }
        private bool _isAPOpenBack = true;
        public bool IsApWallOpen
        {
            get { return _isApWallOpen; }
            set { SetProperty(ref _isApWallOpen, value); }
        }
        private bool _isApWallOpen;
        public bool IsApWallOpenBack
        {
            get { return _isApWallOpenBack; }
            set { SetProperty(ref _isApWallOpenBack, value); }
        }
        private bool _isApWallOpenBack;

        ObservableCollection<MemberValue> _channelList;
        public ObservableCollection<MemberValue> ChannelList
        {
            get { return _channelList; }
            // Whenever a different list is assigned, Channel and ChannelBack both move to its
            // first entry, so the previous choice is lost unless the caller restores it
            // afterwards, as the channel-list callback in onLoadAPInfo does.
            set { if (SetProperty(ref _channelList, value)) { Channel = ChannelBack = _channelList.First(); } }
        }

        MemberValue _channel;
        public MemberValue Channel
        {
            get { return _channel; }
            set { SetProperty(ref _channel, value); }
        }

        MemberValue _channelBack;
        public MemberValue ChannelBack
        {
            get { return _channelBack; }
            set { SetProperty(ref _channelBack, value); }
        }

        bool _isChannelDisplay;
        public bool IsChannelDisplay
        {
            get { return _isChannelDisplay; }
            set { SetProperty(ref _isChannelDisplay, value); }
        }

        /// <summary>
        /// Shows the AP power controls; set from the service's device configuration on each AP
        /// load.
        /// </summary>
        bool _IsApPowerDisplay;
        public bool IsApPowerDisplay
        {
            get { return _IsApPowerDisplay; }
            set { SetProperty(ref _IsApPowerDisplay, value); }
        }

        ObservableCollection<MemberValue> _apPowerModeList;
        public ObservableCollection<MemberValue> ApPowerModeList
        {
            get { return _apPowerModeList; }
            set { SetProperty(ref _apPowerModeList, value); }
        }
        MemberValue _apPowerMode;
        public MemberValue ApPowerMode
        {
            get { return _apPowerMode; }
            set { SetProperty(ref _apPowerMode, value); }
        }

        MemberValue _apPowerModeBack;
        public MemberValue ApPowerModeBack
        {
            get => _apPowerModeBack;
            set => SetProperty(ref _apPowerModeBack, value);
        }

        /// <summary>
        /// Starts true but onLoadAPInfo and DecrementLoadingCount turn it off; after that only
        /// RefreshApApplyState turns it on.
        /// </summary>
        public bool IsAPBtnEnabled
        {
            get { return _isAPBtnEnabled; }
            set { this.SetProperty(ref _isAPBtnEnabled, value); }
        }
        private bool _isAPBtnEnabled = true;

        public bool IsAPBtnRotating
        {
            get { return _isAPBtnRotating; }
            set { this.SetProperty(ref _isAPBtnRotating, value); }
        }
        private bool _isAPBtnRotating;

        /// <summary>
        /// While true, OnPropertyChanged skips AP comparisons, RefreshApApplyState keeps the button
        /// off and OnApply ignores clicks.
        /// </summary>
        public bool IsAPLoading
        {
            get => _isAPLoading;
            set => SetProperty(ref _isAPLoading, value);
        }
        private bool _isAPLoading;

        public bool IsAPError
        {
            get => _isAPError;
            set => SetProperty(ref _isAPError, value);
        }
        private bool _isAPError;  //保存数据失败状态

        public string APErrorMsg
        {
            get => _APErrorMsg;
            set => SetProperty(ref _APErrorMsg, value);
        }
        private string _APErrorMsg;

        /// <summary>
        /// AP信息加载中的请求计数
        /// </summary>
        private int _loadingCount;

        /// <summary>
        /// 加载AP开关信息
        /// </summary>
        public void onLoadAPInfo()
        {
            // The password is hidden again on every AP load.
            this.PWDVisable = false;
            if (this.DeviceModel != null)
            {
                // The counter is reset together with the flag, so a result from an earlier load
                // that arrives late decrements the new count.
                IsAPLoading = true;
                _loadingCount = 0; //初始化计数器
                // The device channel list is requested only when the configuration says it is
                // supported; otherwise the fixed list from GetChannelList stays. This request is
                // not counted in _loadingCount, so AP loading can finish before the list arrives.
                if ((this.DeviceModel as Bll.Model.Device.TreeDeviceItemModel).DeviceModel.SFConfig != null)
                    if ((this.DeviceModel as Bll.Model.Device.TreeDeviceItemModel).DeviceModel.SFConfig.ConfigInfo.Network.IsSupportChannelList)
                    {
                        Bll.Device.NetWorkService.Instance.GetChannelList((result) =>
                        {
                            if (result != null && result.IsSuccess == true)
                            {
                                NLogHelper.LogDebug("获取信道列表成功");
                                var channelList = new ObservableCollection<MemberValue>();

                                // The device's AutoChannel value becomes the "auto" entry at the
                                // top, and the loop below skips that channel, so its number
                                // appears once, labelled auto.
                                channelList.Add(new()
                                {
                                    Member = ResourceDictionaryManager.GetResource("ScreenCtl_APauto"),
                                    Svalue = result.Data.AutoChannel.ToString(),
                                    Mvalue = result.Data.AutoChannel
                                });

                                foreach (var item in result.Data.Result)
                                {
                                    if (item.ApChannel != result.Data.AutoChannel)
                                    {
                                        channelList.Add(new()
                                        {
                                            Member = item.ApChannel.ToString(),
                                            Svalue = item.ApChannel.ToString(),
                                            Mvalue = item.ApChannel
                                        });
                                    }
                                }

                                // Assigning ChannelList moves Channel and ChannelBack to the auto
                                // entry. When the previous selection's Mvalue exists in the new
                                // list it is found again and set as both baseline and selection;
                                // otherwise both stay on auto. Example: a previous channel 6
                                // present in the new list stays 6; a channel missing from it
                                // becomes auto.
                                if (Channel != null)// 获取当前选中项的值（如 Mvalue 或其他标识）
                                {
                                    var oldSelect = channelList.FirstOrDefault(x => x.Mvalue == Channel?.Mvalue);// 在新列表中查找相同标识的项
                                    if (oldSelect != null)
                                    {
                                        ChannelList = channelList;
                                        var select = ChannelList?.FirstOrDefault(x => x.Mvalue == oldSelect.Mvalue);
                                        ChannelBack = select;
                                        Channel = select;
                                    }
                                    else
                                    {
                                        ChannelList = channelList;
                                    }
                                }
                                else
                                {
                                    ChannelList = channelList;
                                }
                            }
                            else
                            {
                                NLogHelper.LogDebug("获取信道列表失败");
                            }
                        });
                    }

                // Uses the service's DeviceModel rather than the tree item; a missing
                // configuration or a false flag hides the power controls.
                if (Bll.Device.NetWorkService.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.ApPower == true)
                    IsApPowerDisplay = true;
                else
                    IsApPowerDisplay = false;


                // Each of the four reads is counted just before it starts, and each result handler
                // calls DecrementLoadingCount. Example: after the four increments the count is 4;
                // the fourth callback to return brings it to 0 and clears IsAPLoading.
                IncrementLoadingCount();
                Bll.Device.NetWorkService.Instance.GetWifiApAccount(OnGetApInfoResult);

                IncrementLoadingCount();
                Bll.Device.NetWorkService.Instance.GetApStatu(OnGetApStatuResult);

                IncrementLoadingCount();
                Bll.Device.NetWorkService.Instance.GetApWallStatu(OnGetApWallStatuResult);

                IncrementLoadingCount();
                Bll.Device.NetWorkService.Instance.GetApPowerInfo(OnGetApPowerInfoResult);
                // The button starts disabled; it is re-enabled only when an edit makes
                // RefreshApApplyState see a difference.
                IsAPBtnEnabled = false;
            }
        }

        /// <summary>
        /// 增加计数器
        /// </summary>
        private void IncrementLoadingCount()
        {
            _loadingCount++;
        }

        /// <summary>
        /// 减少计数器
        /// </summary>
        private void DecrementLoadingCount()
        {
            // Reaching zero, or going below it, ends loading and disables the button, since the
            // values just read are equal to their backups.
            _loadingCount--;
            if (_loadingCount <= 0)
            {
                IsAPLoading = false; // 当计数器归零时，停止 IsAPLoading
                IsAPBtnEnabled = false;
            }
        }

        /// <summary>
        /// Success here is judged by Data being present, not by IsSuccess. The device value is
        /// matched against Mvalue 0 and 1; an unmatched value sets both fields to null, which
        /// HasApPowerChanges treats as no change. Without data both fields fall back to the Mvalue
        /// 0 entry.
        /// </summary>
        private void OnGetApPowerInfoResult(ResultData<ApPowerInfo> info)
        {
            if (info != null && info.Data != null)
            {
                this.ApPowerModeBack = this.ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == info.Data.value);
                NLogHelper.LogDebug("获取AP功率信息成功");
            }
            else
            {
                this.ApPowerModeBack = this.ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == 0);
                NLogHelper.LogDebug("获取AP功率信息失败");
            }
            DecrementLoadingCount();
        }

        /// <summary>
        /// A failed read sets both the switch and its backup to false, so the page shows isolation
        /// as off with nothing to apply.
        /// </summary>
        private void OnGetApWallStatuResult(ResultData<ApWallStatu> obj)
        {
            if (obj != null && obj.IsSuccess == true)
            {
                IsApWallOpenBack = IsApWallOpen = obj.Data.state;
                NLogHelper.LogDebug("获取AP隔离状态成功");
            }
            else
            {
                IsApWallOpenBack = IsApWallOpen = false;
                NLogHelper.LogDebug("获取AP隔离状态失败");
            }
            DecrementLoadingCount();
        }

        /// <summary>
        /// Both fields are set together so the switch starts equal to its baseline; failure shows
        /// the AP as off.
        /// </summary>
        private void OnGetApStatuResult(ResultData<APStatu> info)
        {
            if (info != null && info.IsSuccess == true)
                IsAPOpen = IsAPOpenBack = info.Data.enable;
            else
                IsAPOpen = IsAPOpenBack = false;

            NLogHelper.LogDebug("获取AP状态" + (info != null && info.IsSuccess == true ? $"成功:{IsAPOpen}" : "失败"));
            DecrementLoadingCount();
        }

        /// <summary>
        /// Name, password and channel are written to the baseline and the edited field in one chain
        /// so they start equal. The channel is looked up in the current ChannelList by ChannelId;
        /// if none matches, both Channel and ChannelBack become null. A failed read marks the AP as
        /// off and leaves the account fields unchanged.
        /// </summary>
        private void OnGetApInfoResult(ResultData<WifiApDescription> info)
        {
            // 在 Set 操作前添加标志位
            if (info != null && info.IsSuccess == true)
            {
                _isSettingPassword = true; // 开始设置密码
                _apInfo = info.Data;
                NameBack = Name = _apInfo.AliasName;
                PassWordBack = PassWord = _apInfo.Password;
                var select = ChannelList?.FirstOrDefault(x => x.Mvalue == info.Data.ChannelId);
                ChannelBack = select;
                Channel = select;
                // The suffix is kept so SetAPInfo can send it back unchanged with the next account
                // update.
                _suffix = _apInfo.Suffix;
                NLogHelper.LogDebug("获取AP信息成功");
                _isSettingPassword = false; // 设置完成后重置标志位
            }
            else
            {
                IsAPOpen = false;
                NLogHelper.LogDebug("获取AP信息解析失败");
            }
            DecrementLoadingCount();
        }

        private WifiApDescription _apInfo;

        /// <summary>
        /// Set only from the AP read-back and passed through to WifiApDescription in SetAPInfo.
        /// </summary>
        private string? _suffix;

        public ICommand APStatuOper
        {
            get { return new DelegateCommand<object>(OnAPStatuOper, arg => true); }
        }

        /// <summary>
        /// By the time this runs the binding has already changed IsAPOpen, so it holds the
        /// requested state; cancelling the dialog and a failed set both undo it by negating the
        /// flag.
        /// </summary>
        private void OnAPStatuOper(object obj)
        {
            if (DeviceModel != null)
            {
                // Connection type 1 is the device's own AP, so turning it off could affect the
                // connection in use; the modal dialog decides whether the set is sent.
                if (IsSpecificConnection(1))
                {
                    ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                        () =>
                        {
                            NLogHelper.LogDebug("用户确认更改Wi-Fi");
                            Bll.Device.NetWorkService.Instance.SetApStatu(new APStatu { enable = IsAPOpen }, OnSetAPStatuResult);
                        }, () =>
                        {
                            NLogHelper.LogDebug("用户取消更改Wi-Fi");
                            IsAPOpen = !IsAPOpen;
                        });
                }
                else
                {
                    Bll.Device.NetWorkService.Instance.SetApStatu(new APStatu { enable = IsAPOpen }, OnSetAPStatuResult);
                }
            }
            else
            {
                NLogHelper.LogDebug("未选中设备，无法设置AP开关");
            }
        }

        /// <summary>
        /// 设置AP开关结果
        /// </summary>
        private void OnSetAPStatuResult(ResultData<APStatu> obj)
        {
            // On success the baseline follows the new state and the apply button is recomputed; on
            // failure the switch is negated back and the error text depends on the code.
            if (obj != null && obj.IsSuccess == true)
            {
                NLogHelper.LogDebug("设置AP开关成功:" + IsAPOpen);
                IsAPOpenBack = IsAPOpen;
                RefreshApApplyState();
            }
            else
            {
                NLogHelper.LogDebug("设置AP开关失败");
                // 恢复为之前选择状态
                IsAPOpen = !IsAPOpen;
                if (obj?.Code == -1004)
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"),
                    ResultType.Error);
                else
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"),
                   ResultType.Error);
            }
        }

        public ICommand ApWallStatuOper
        {
            get { return new DelegateCommand<object>(OnApWallStatuOper, arg => true); }
        }

        /// <summary>
        /// 设置AP隔离开关
        /// </summary>
        private void OnApWallStatuOper(object obj)
        {
            // Same pattern as the AP switch: IsApWallOpen already holds the requested state,
            // confirmation is asked when connected through the AP, and cancel negates it back.
            if (IsSpecificConnection(1))
            {
                ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                    () =>
                    {
                        NLogHelper.LogDebug("用户确认更改AP隔离状态");
                        Bll.Device.NetWorkService.Instance.SetApWallStatu(new ApWallStatu { state = IsApWallOpen }, OnSetAPWallStatuResult);
                    }, () =>
                    {
                        NLogHelper.LogDebug("用户取消更改AP隔离状态");
                        // 恢复为之前选择状态
                        IsApWallOpen = !IsApWallOpen;
                    });
            }
            else
            {
                Bll.Device.NetWorkService.Instance.SetApWallStatu(new ApWallStatu { state = IsApWallOpen }, OnSetAPWallStatuResult);
            }
        }

        /// <summary>
        /// 设置AP隔离开关
        /// </summary>
        private void OnSetAPWallStatuResult(ResultData<ApWallStatu> obj)
        {
            // The isolation baseline changes only after the device accepts the new state; a
            // failure restores the switch and shows the timeout or generic message.
            if (obj != null && obj.IsSuccess == true)
            {
                NLogHelper.LogDebug("设置AP隔离状态成功:" + IsApWallOpen);
                IsApWallOpenBack = IsApWallOpen;
            }
            else
            {
                NLogHelper.LogDebug("设置AP隔离状态失败");
                // 恢复为之前选择状态
                IsApWallOpen = !IsApWallOpen;
                if (obj?.Code == -1004)
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"),
                        ResultType.Error);
                else
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"),
                        ResultType.Error);
            }
        }

        // 账号显示设置未发生变化时，不发送账号设置命令。
        private bool HasApAccountChanges()
        {
            // Channels are compared by Mvalue, so two different MemberValue objects with the same
            // number count as unchanged; two null channels are equal, a null and a non-null one
            // differ.
            return Name != NameBack
                || PassWord != PassWordBack
                || Channel?.Mvalue != ChannelBack?.Mvalue;
        }

        private bool HasApPowerChanges()
        {
            // If either side is null, nothing counts as a power change, so a read-back that
            // matched no list entry never triggers a power set.
            return ApPowerMode != null
                && ApPowerModeBack != null
                && ApPowerMode.Mvalue != ApPowerModeBack.Mvalue;
        }

        // 按下应用时再次收敛按钮状态，避免连续滚轮输入留下旧的启用状态。
        private void RefreshApApplyState()
        {
            // Example: after a read-back Name equals NameBack; typing one character makes
            // HasApAccountChanges true and, with loading and rotating both false, enables the
            // button; deleting the character disables it again.
            IsAPBtnEnabled = !IsAPLoading
                && !IsAPBtnRotating
                && (HasApAccountChanges() || HasApPowerChanges());
        }

        /// <summary>
        /// 网络回读和定时器可能在非 UI 线程完成；WPF 控件属性必须回到 UI 线程改写。
        /// </summary>
        private static void UpdateApUi(Action update)
        {
            // On the UI thread the update runs at once; from any other thread it is posted at
            // background priority, so it runs later and the caller does not wait for it.
            if (UiDispatcherProvider.IsOnUiThread())
            {
                update();
                return;
            }

            UiDispatcherProvider.Post(update, UiDispatchPriority.Background);
        }

        #region ApWlan密码设置
        /// <summary>
        /// 标志位，指示是否正在设置密码
        /// </summary>
        public bool _isSettingPassword; // 默认值为 false
        #endregion

        /// <summary>
        /// The command always allows execution; OnApply itself filters out clicks that should do
        /// nothing.
        /// </summary>
        public ICommand Apply
        {
            get { return new DelegateCommand<object>(OnApply, arg => true); }
        }
        /// <summary>
        /// 设置AP信息（区分账号与功率：只发生变化的项才下发，避免切换账号界面时
        /// 模拟滚轮事件误触发功率设置命令污染协议队列）。
        /// </summary>
        public void OnApply(object obj)
        {
            // Clicks are ignored with no device selected, while AP values are still loading, or
            // while an earlier set is still waiting for its answer.
            if (DeviceModel == null || IsAPLoading || IsAPBtnRotating) return;

            var setAccount = HasApAccountChanges();
            var setPower = HasApPowerChanges();
            // With nothing changed, the button state is recomputed so a stale enabled state is
            // cleared, and nothing is sent.
            if (!setAccount && !setPower)
            {
                RefreshApApplyState();
                return;
            }

            // Name validation runs whenever the account part changed, even if only the password or
            // channel differ. The trimmed name may contain only letters, digits, combining marks,
            // spaces and ~!@#$^&-_+=. characters, with a one-second regex timeout.
            if (setAccount)
            {
                // 校验AP名称、密码
                if (!RegexExtension.IsTryMatch(new Regex(@"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]+$", RegexOptions.None, TimeSpan.FromSeconds(1)), Name.Trim()))
                {
                    NLogHelper.LogError($"AP名称校验失败");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("CommonRenameFailed4")
                    , ResultType.Error);
                    return;
                }

                // The password is checked only when it differs from its baseline, so an unchanged
                // device password is resent without being checked. First the length must be 8 to
                // 24 characters, which has its own message.
                if (PassWord != PassWordBack)
                {
                    // This list is only formatted into the ScreenCtl_APPWDrule message shown to
                    // the user.
                    string? requiredChars = "~ ! @ # $ % ^ & * - _ + =";
                    if (!RegexExtension.IsTryMatch(new Regex(@"^.{8,24}$", RegexOptions.None, TimeSpan.FromSeconds(1)), PassWord))
                    {
                        NLogHelper.LogError($"AP密码长度校验失败");
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_APPWDLength")
                        , ResultType.Error);
                        return;
                    }
                    // Then at least one letter, one digit and one of ~!@#$%^&*-_+= are required,
                    // with no other characters. Example: "abcdefg1" fails (no symbol), "abcd123!"
                    // passes.
                    if (!RegexExtension.IsTryMatch(new Regex(@"^(?=.*[A-Za-z])(?=.*\d)(?=.*[~!@#$%^&*\-_+=])[A-Za-z\d~!@#$%^&*\-_+=]{8,24}$", RegexOptions.None, TimeSpan.FromSeconds(1)), PassWord))
                    {
                        NLogHelper.LogError($"AP密码数据校验失败");
                        ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("ScreenCtl_APPWDrule")
                        , requiredChars)
                        , ResultType.Error);
                        return;
                    }
                }
                // The name is stored trimmed before sending; the 32-byte setter check applies to
                // this assignment as well.
                Name = Name.Trim();
            }

            // The selected device is captured so that a selection change while a dialog is open
            // can be detected afterwards.
            var target = DeviceModel;

            // 功率开关是可能改变无线覆盖范围的操作，单独需要明确提示；
            // 首先询问用户，避免在确认前提前发送无线开关命令。
            if (setPower)
            {
                // ShowDialogWindow returns only after ShowDialog closes, so the confirm callback
                // has already set powerConfirmed when it is checked; cancelling or closing leaves
                // it false and nothing is sent, not even a pending account change.
                var powerConfirmed = false;
                ShowDialogWindow(DialogType.Info,
                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                    ResourceDictionaryManager.GetResource("APPowerSwitchWarningTips"),
                    () => { powerConfirmed = true; });
                if (!powerConfirmed) return;
            }

            // A second confirmation is needed only for account changes made while connected
            // through the AP; power-only changes rely on the prompt above.
            if (setAccount && IsSpecificConnection(1))
            {
                // 当前通过 AP 连接时二次确认
                var wifiConfirmed = false;
                ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                    () => { wifiConfirmed = true; });
                if (!wifiConfirmed) return;
            }

            // If the selection moved to another item while a dialog was open, nothing is sent to
            // the wrong device.
            if (!ReferenceEquals(target, DeviceModel)) return;
            SetAPInfo(setAccount, setPower);
        }

        /// <summary>
        /// 只有对应项发生变化时才下发设置：先下发功率，成功后再下发账号；
        /// 回包时若已切换设备则不再更新界面基准值。
        /// </summary>
        private void SetAPInfo(bool setAccount, bool setPower)
        {
            // && binds tighter than ||, so this returns when there is nothing to send or a set is
            // already in progress.
            if (!setAccount && !setPower || IsAPBtnRotating) return;
            var target = DeviceModel;
            var service = Bll.Device.NetWorkService.Instance;
            // Both the tree item and the service's device are captured; IsCurrentDevice compares
            // both later.
            var device = service.DeviceModel;
            if (target == null || device == null) return;
            // Fresh MemberValue copies of the numeric channel and power are taken now, so edits
            // made while the request is in flight change neither what is sent nor what becomes the
            // baseline; the copies carry only Mvalue, which is all HasApAccountChanges and
            // HasApPowerChanges compare.
            var channel = Channel == null ? null : new MemberValue { Mvalue = Channel.Mvalue };
            var power = ApPowerMode == null ? null : new MemberValue { Mvalue = ApPowerMode.Mvalue };
            // Without a selected channel the account is sent with ChannelId 0; the suffix from the
            // last read-back is sent back unchanged.
            var account = new WifiApDescription(Name, PassWord)
            {
                ChannelId = channel?.Mvalue ?? 0,
                Suffix = _suffix
            };
            // Rotating is set before the refresh, so RefreshApApplyState disables the button for
            // the whole request.
            IsAPBtnRotating = true;
            RefreshApApplyState();

            // A result counts as current only if both the tree selection and the service's device
            // are the same objects as when sending started.
            bool IsCurrentDevice() => ReferenceEquals(target, DeviceModel)
                && ReferenceEquals(device, service.DeviceModel);
            // Rotating is cleared first, even for a stale device, so the button never stays
            // spinning; messages and baselines are applied only for the current device.
            void UpdateResult(ResultData<object> result)
            {
                IsAPBtnRotating = false;
                RefreshApApplyState();
                if (!IsCurrentDevice()) return;

                if (result != null && result.IsSuccess == true)
                {
                    NLogHelper.LogDebug("设置AP信息成功");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"),
                        ResultType.Success);
                    return;
                }

                NLogHelper.LogDebug("设置AP信息失败");
                // -1004, 3 and 72 select dedicated messages; -1002 from the exception paths, a
                // null result and any other code fall to the generic one.
                string? errorkey = result?.Code switch
                {
                    -1004 => "ScreenCtl_SetErrorTimeout",
                    3 => "ApNameLengthExceedsLimit",
                    72 => "PureSymbolsNotAllowed",
                    _ => "ScreenCtl_SetReturnErrorCode"
                };
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(errorkey), ResultType.Error);
            }
            // Called directly when no power change is pending, or from the power callback after
            // power succeeded.
            void SetAccount()
            {
                if (!IsCurrentDevice())
                {
                    IsAPBtnRotating = false;
                    RefreshApApplyState();
                    return;
                }

                // When only power changed, success is reported through UpdateResult without
                // sending an account request.
                if (!setAccount)
                {
                    UpdateResult(ResultData<object>.Success());
                    return;
                }

                // The callback is marshalled through UpdateApUi because it may arrive off the UI
                // thread and it writes bound properties.
                service.SetWifiApAccount(account, result => UpdateApUi(() =>
                {
                    if (IsCurrentDevice() && result != null && result.IsSuccess == true)
                    {
                        // OnPropertyChanged 会根据基准值计算按钮可用性；成功后再把
                        // 已下发值登记为新基准，避免设备回包前误判仍有未提交变更。
                        NameBack = account.AliasName;
                        PassWordBack = account.Password;
                        ChannelBack = channel;
                    }
                    UpdateResult(result);
                }));
            }
            try
            {
                // Power is sent first, and the account only after power succeeds. Example: with
                // both changed and power failing, one error is shown, the account is never sent,
                // and NameBack stays unchanged, so the button becomes available again for a retry.
                if (setPower && power != null)
                {
                    service.SetApPowerInfo(new ApPowerInfo(power.Mvalue), result => UpdateApUi(() =>
                    {
                        // A stale device or a failed power set ends here with one message; the
                        // account set is skipped.
                        if (!IsCurrentDevice() || result == null || result.IsSuccess != true)
                        {
                            UpdateResult(result);
                            return;
                        }
                        // The power baseline is updated before the account set, so a later account
                        // failure still leaves power recorded as applied.
                        ApPowerModeBack = power;
                        try { SetAccount(); }
                        catch (Exception ex)
                        {
                            NLogHelper.LogError($"AP账号配置提交异常: {ex.GetType().Name}");
                            // An exception thrown while starting the account set is reported as
                            // -1002 so the button stops spinning.
                            UpdateResult(ResultData<object>.Error(-1002));
                        }
                    }));
                }
                else
                {
                    SetAccount();
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions thrown synchronously by SetApPowerInfo or SetAccount;
                // UpdateResult then clears rotating and shows the generic message.
                NLogHelper.LogError($"AP配置提交异常: {ex.GetType().Name}");
                UpdateResult(ResultData<object>.Error(-1002));
            }
        }
        /// <summary>
        /// Fixed list used until the device supplies its own: the auto entry first, carrying value
        /// 13, followed by channels 1 to 11. The first entry matters because the ChannelList setter
        /// selects it.
        /// </summary>
        public ObservableCollection<MemberValue> GetChannelList()
        {
            return new ObservableCollection<MemberValue>
            {
                new MemberValue{Member = ResourceDictionaryManager.GetResource("ScreenCtl_APauto"),Svalue = "13", Mvalue = 13},
                new MemberValue{Member = "1",Svalue= "1", Mvalue = 1},
                new MemberValue{Member = "2",Svalue= "2", Mvalue = 2},
                new MemberValue{Member = "3",Svalue= "3", Mvalue = 3},
                new MemberValue{Member = "4",Svalue= "4", Mvalue = 4},
                new MemberValue{Member = "5",Svalue= "5", Mvalue = 5},
                new MemberValue{Member = "6",Svalue= "6", Mvalue = 6},
                new MemberValue{Member = "7",Svalue= "7", Mvalue = 7},
                new MemberValue{Member = "8",Svalue= "8", Mvalue = 8},
                new MemberValue{Member = "9",Svalue= "9", Mvalue = 9},
                new MemberValue{Member = "10",Svalue= "10", Mvalue = 10},
                new MemberValue{Member = "11",Svalue= "11", Mvalue = 11}
            };
        }

        /// <summary>
        /// Mvalue 0 comes first; a failed power read-back falls back to that entry.
        /// </summary>
        public ObservableCollection<MemberValue> GetApPowerModeType()
        {
            return new ObservableCollection<MemberValue>
            {
                new MemberValue{Member = ResourceDictionaryManager.GetResource("ScreenCtl_APgeneral"),Mvalue = 0},
                new MemberValue{Member = ResourceDictionaryManager.GetResource("ScreenCtl_APJIS"),Mvalue= 1}
            };
        }

        #endregion
        #region Wifi

        /// <summary>
        /// 加载4G
        /// </summary>
        private void OnLoadFourG()
        {
            // The 4G section is shown only when a device item with a configuration is selected and
            // its Network.Mobile flag is set; anything else hides it.
            if (this.DeviceModel is Bll.Model.Device.TreeDeviceItemModel treeDeviceItemModel
                &&  treeDeviceItemModel.DeviceModel.SFConfig != null)
            {
                IsShow4G = treeDeviceItemModel.DeviceModel.SFConfig.ConfigInfo.Network.Mobile;
            }
            else
            {
                IsShow4G = false;
            }
        }

        public bool IsShow4G
        {
            get { return _isShow4G; }
            set { this.SetProperty(ref _isShow4G, value); }
        }
        private bool _isShow4G;

        public bool IsGPSExsit
        {
            get => _isGPSExsit;
            set => SetProperty(ref _isGPSExsit, value);
        }
        private bool _isGPSExsit;

        /// <summary>
        /// GPS是否正在读取GPS数据
        /// </summary>
        public bool IsGPSReading
        {
            get => _isGPSReading;
            set => SetProperty(ref _isGPSReading, value);
        }
        private bool _isGPSReading;

        /// <summary>
        /// GPS 信息
        /// </summary>
        public WSGpsInfo WSGpsModel
        {
            get => _wsGpsModel;
            set => SetProperty(ref _wsGpsModel, value);
        }
        private WSGpsInfo _wsGpsModel;

        /// <summary>
        /// 判断GPS是否支持
        /// </summary>
        /// <returns></returns>
        private bool IsGPSSupport()
        {
            // GPS support comes from the TimeControl part of the device configuration; group
            // selections and a missing configuration give false.
            if (this.DeviceModel != null)
            {
                if (this.DeviceModel is Bll.Model.Device.TreeDeviceItemModel treeDeviceItemModel)
                {
                    return treeDeviceItemModel.DeviceModel.SFConfig?.ConfigInfo.TimeControl.GPS == true;
                }
            }
            return false;
        }

        /// <summary>
        /// 加载GPS信息
        /// </summary>
        private void LoadGPSInfo()
        {
            // GetGPSDataSync is started without awaiting it, so LoadGPSInfo returns as soon as it
            // reaches its first unfinished await; the read-back and the subscription continue when
            // the GPS callback completes the task.
            this.IsGPSExsit = IsGPSSupport();
            if (!IsGPSExsit)
            {
                return;
            }
            IsGPSReading = true;
            this.WSGpsModel = new WSGpsInfo();
            // WSGpsModel was reset to an empty object just before, so old values are not shown
            // while the read is running.
            GetGPSDataSync();
        }

        /// <summary>
        /// 同步读取GPS的数据
        /// </summary>
        private async Task GetGPSDataSync()
        {
            // The subscription is made only after a successful read-back; a failed read clears the
            // reading flag and no live updates arrive until the next load.
            if (this.IsGPSExsit && !await this.GetGPSInfo())
            {
                NLogHelper.LogError($"GetGPSInfo Failed！");
                IsGPSReading = false;
                return;
            }
            NLogHelper.LogDebug($"GetGPSInfo Success");
            IsGPSReading = false;
            this.SubscribeGPSData();
        }

        /// <summary>
        /// 获取GPS 信息
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetGPSInfo()
        {
            // The TaskCompletionSource turns the callback into a Task: each branch completes it
            // exactly once, with true only when the result succeeded and carries data.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            Bll.Device.NetWorkService.Instance.GetGPSInfo((result) =>
            {
                if (result != null && result.IsSuccess == true && result.Data != null)
                {
                    NLogHelper.LogDebug($"回读GPS数据成功！");
                    // The read-back object replaces the model as a whole; bound views see one
                    // property change for WSGpsModel.
                    this.WSGpsModel = result.Data;
                    tcs.SetResult(true);
                }
                else
                {
                    NLogHelper.LogError($"回读GPS数据失败");
                    tcs.SetResult(false);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// 监听GPS实时更新数据
        /// </summary>
        private void SubscribeGPSData()
        {
            // Support is checked again because the selection may have changed while the read-back
            // was running.
            IsGPSExsit = IsGPSSupport();
            if (!IsGPSExsit)
            {
                return;
            }
            var deviceItemModel = this.DeviceModel as Bll.Model.Device.TreeDeviceItemModel;
            if (deviceItemModel == null || string.IsNullOrEmpty(deviceItemModel.DeviceModel.Sn))
            {
                return;
            }

            // The registration is keyed by serial, topic and GpsWebSocketTag, which is the same
            // key UnregisterGpsWebSocketTopic removes on device change and unload.
            WebSocketManager.Instance.RegisterTopicHandler(deviceItemModel.DeviceModel?.Sn, MessageTopic.WsMsgGPSInfo, true, (topic, sn, data) =>
            {
                // Messages for a serial other than the currently selected one are dropped, so a
                // late push for a previously selected device cannot overwrite the display.
                if (this.DeviceModel?.SN != sn)
                {
                    NLogHelper.LogDebug("收到消息:GPS message，TreeDeviceItemModel?.SN != sn");
                    return;
                }
                if (topic == MessageTopic.WsMsgGPSInfo.ToString())
                {
                    // The payload is decoded as UTF‑8 JSON into WSMessage<WSGpsInfo> and only its
                    // data part is used; a null message or null data is logged and the shown model
                    // is left as it was.
                    string messageBody = Encoding.UTF8.GetString(data.ToArray());
                    NLogHelper.LogDebug($"收到消息:GPS message={messageBody}");
                    var message = iJsonConvert.DeserializeObject<WSMessage<WSGpsInfo>>(messageBody);

                    if (message != null)
                    {
                        var wsGpsInfo = message.data;
                        if (wsGpsInfo != null)
                        {
                            this.WSGpsModel = wsGpsInfo;
                        }
                        else
                        {
                            NLogHelper.LogError($"GPS wsGpsInfo == null");
                        }
                    }
                    else
                    {
                        NLogHelper.LogError($"GPS message == null");
                    }
                }
            }, GpsWebSocketTag);
        }

        public bool IsWifiOpen
        {
            get { return _isWifiOpen; }
            set { this.SetProperty(ref _isWifiOpen, value); }
        }
        private bool _isWifiOpen;
        public Visibility IsVisible
        {
            get { return _isVisible; }
            set { this.SetProperty(ref _isVisible, value); }
        }
        private Visibility _isVisible;

        public PostChannel TerminalPostChannel 
        {
            get => _terminalPostChannel;
            set => SetProperty(ref _terminalPostChannel, value); 
        }
        private PostChannel _terminalPostChannel;

        public Visibility ConnectVisibleValue
        {
            get { return _connectVisibleValue; }
            set { this.SetProperty(ref _connectVisibleValue, value); }
        }
        private Visibility _connectVisibleValue;

        public Visibility DisConnectVisibleValue
        {
            get { return _disConnectVisibleValue; }
            set { this.SetProperty(ref _disConnectVisibleValue, value); }
        }
        private Visibility _disConnectVisibleValue;

        public Visibility ForgetPWVisibleValue
        {
            get { return _forgetPWVisibleValue; }
            set { this.SetProperty(ref _forgetPWVisibleValue, value); }
        }
        private Visibility _forgetPWVisibleValue;

        public bool IsWifiListConnectEmpty
        {
            get { return _iswifilistConnectempty; }
            set { this.SetProperty(ref _iswifilistConnectempty, value); }
        }
        private bool _iswifilistConnectempty = true;

        public ObservableCollection<WifiConfigInfo> WifiListConnect
        {
            get { return _wifiListConnect; }
            set { this.SetProperty(ref _wifiListConnect, value); }
        }
        private ObservableCollection<WifiConfigInfo> _wifiListConnect;

        public ObservableCollection<WifiConfigInfo> WifiList
        {
            get { return _wifiList; }
            set { this.SetProperty(ref _wifiList, value); }
        }
        private ObservableCollection<WifiConfigInfo> _wifiList;

        /// <summary>
        /// Static, so subscribers hear about every scan from any instance; it is raised with the
        /// complete sorted list, before filtering, and with a null sender.
        /// </summary>
        public static event EventHandler<List<WifiConfigInfo>>? WifiListChanged;

        private WifiConfigInfo _wifiConfigInfo = new WifiConfigInfo();
        /// <summary>
        /// The selected row of the network grid; the grid and menu handlers read its State, Name
        /// and Security.
        /// </summary>
        public WifiConfigInfo WifiConfigInfo
        {
            get { return _wifiConfigInfo; }
            set
            {
                if (SetProperty(ref _wifiConfigInfo, value))
                {
                    NLogHelper.LogDebug($"当前选中wifi信息通知{_wifiConfigInfo?.ToString()}");
                }
            }
        }

        public ICommand IsCheckedClick
        {
            get { return new DelegateCommand<object>(OnDisplayWifiNetwork, arg => { return true; }); }
        }

        /// <summary>
        /// Always sends false (off); IsWifiOpen follows only after the device confirms, and a
        /// failure shows the timeout or generic message.
        /// </summary>
        public void OnDisplayWifiNetwork(object arg)
        {
            if (DeviceModel != null)
            {
                Bll.Device.NetWorkService.Instance.SetWifiEnabled(false, result =>
                {
                    if (result != null && result.IsSuccess == true)
                    {
                        NLogHelper.LogDebug("关闭WIFI成功");
                        IsWifiOpen = false;
                    }
                    else
                    {
                        NLogHelper.LogDebug("关闭WIFI失败");
                        if (result?.Code == -1004)
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"),
                            ResultType.Error);
                        else
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"),
                        ResultType.Error);
                    }
                });
            }
        }

        private string? _wifiFilter;

        /// <summary>
        /// WIFI查询
        /// </summary>
        public string WIFIFilter
        {
            get => _wifiFilter;
            set
            {
                // Only a changed filter triggers a new list request; the filter is applied in
                // UpdateWiFiList when that answer arrives, and setting the same text again does
                // nothing.
                if (SetProperty(ref _wifiFilter, value))
                {
                    Bll.Device.NetWorkService.Instance.GetWifiList(result =>
                    {
                        if (result != null && result.IsSuccess == true)
                        {
                            UpdateWiFiList(result.Data!.WifiList);
                            NLogHelper.LogDebug("获取WIFI列表成功:" + result.Data.WifiList.Count);
                        }
                        else
                        {
                            NLogHelper.LogDebug("获取WIFI列表失败");
                        }
                    });
                }
            }
        }


        public bool IsWifiListEmpty
        {
            get { return _iswifilistempty; }
            set { this.SetProperty(ref _iswifilistempty, value); }
        }
        private bool _iswifilistempty;

        /// <summary>
        /// Goes through the WIFIFilter setter, so a new text also refreshes the list.
        /// </summary>
        public void SetWIFIFilter(string? filter)
        {
            WIFIFilter = filter;
        }

        public bool IsWIFIBtnEnabled
        {
            get { return _isWIFIBtnEnabled; }
            set { this.SetProperty(ref _isWIFIBtnEnabled, value); }
        }
        private bool _isWIFIBtnEnabled;

        public bool IsWIFIBtnRotating
        {
            get { return _isWIFIBtnRotating; }
            set { this.SetProperty(ref _isWIFIBtnRotating, value); }
        }
        private bool _isWIFIBtnRotating;

        public bool IsWIFILoading
        {
            get => _isWIFILoading;
            set => SetProperty(ref _isWIFILoading, value);
        }
        private bool _isWIFILoading;

        public bool IsWIFIError
        {
            get => _isWIFIError;
            set => SetProperty(ref _isWIFIError, value);
        }
        private bool _isWIFIError;

        public string WIFIErrorMsg
        {
            get => _WIFIErrorMsg;
            set => SetProperty(ref _WIFIErrorMsg, value);
        }
        private string _WIFIErrorMsg;

        /// <summary>
        /// 加载WIFI
        /// </summary>
        public void OnLoadWIFI()
        {
            // Loading and error flags are set before the request; the callback clears loading in
            // both outcomes.
            if (this.DeviceModel != null)
            {
                IsWIFIError = false;
                IsWIFILoading = true;
                Bll.Device.NetWorkService.Instance.GetWifiEnabled(result =>
                 {
                     IsWIFILoading = false;
                     if (result != null && result.IsSuccess == true)
                     {
                         IsWIFIError = false;
                         NLogHelper.LogDebug("获取WIFI状态成功");
                         // OpenState 1 means on; any other value shows Wi‑Fi as off.
                         IsWifiOpen = result.Data!.OpenState == 1;
                     }
                     else
                     {
                         IsWIFIError = true;
                         NLogHelper.LogDebug("获取WIFI状态失败");
                         IsWifiOpen = false;
                         if (result?.Code == -1004)
                             WIFIErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                         else
                             WIFIErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                     }
                 });
            }
        }

        /// <summary>
        /// 更新WIFI列表
        /// </summary>
        private void UpdateWiFiList(List<WifiDescription>? wifiListInfo)
        {
            // The lists are rebuilt on the UI thread through InvokeAsync, so this can be called
            // from the polling worker or from a service callback.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var temp = new ObservableCollection<WifiConfigInfo>();
                var tempConn = new ObservableCollection<WifiConfigInfo>();
                var _tempConn = new List<WifiConfigInfo>();
                // Networks are processed in SSID order. Connected ones go into the connected list
                // and are inserted at the top of the full list, so a later connected network moves
                // ahead of an earlier one. Example: A (connected), B, C (connected) give the full
                // order C, A, B.
                foreach (var item in wifiListInfo.OrderBy(X => X.SSID).ToList())
                {
                    var wifiConfigInfo = new WifiConfigInfo(item.SSID, item.Security, item.Level, item.Security, item.State);
                    _tempConn.Add(wifiConfigInfo);
                    if (wifiConfigInfo.State == AccessPointState.Connected)
                    {
                        NLogHelper.LogDebug($"WIFI:{item.SSID};WIFI状态:{item.State}");
                        tempConn.Add(wifiConfigInfo);
                        temp.Insert(0, wifiConfigInfo);
                    }
                    else
                    {
                        if (wifiConfigInfo.State == AccessPointState.Configured)
                        {
                            NLogHelper.LogDebug($"WIFI:{item.SSID};WIFI状态:{item.State}");
                        }
                        temp.Add(wifiConfigInfo);
                    }
                }
                // Listeners get every network, unfiltered, before the filter narrows what this
                // page shows.
                WifiListChanged?.Invoke(null, _tempConn);
                if (tempConn.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiListConnect = tempConn;
                    }
                    else
                    {
                        // The filter is a case-insensitive substring match on Name; a filter that
                        // matches nothing gives an empty connected list.
                        WifiListConnect = new ObservableCollection<WifiConfigInfo>(tempConn.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                else
                {
                    WifiListConnect = tempConn;
                }
                IsWifiListConnectEmpty = WifiListConnect == null || !(WifiListConnect.Count > 0);
                NLogHelper.LogDebug($"WIFI已连接是否为空>>>:{IsWifiListConnectEmpty}");

                // An empty scan leaves WifiList as it was, while the connected list above is
                // always replaced; IsWifiListEmpty then reflects whichever list is current.
                if (temp.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiList = temp;
                    }
                    else
                    {
                        WifiList = new ObservableCollection<WifiConfigInfo>(temp.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                IsWifiListEmpty = WifiList == null || !(WifiList.Count > 0);
            });
        }

        public ICommand LoadWIFI
        {
            get { return new DelegateCommand<object>(OnLoadWIFI, arg => { return true; }); }
        }

        public void OnLoadWIFI(object obj)
        {
            OnLoadWIFI();
        }

        public ICommand ApplyWIFI
        {
            get { return new DelegateCommand<object>(OnApplyWIFI, arg => { return true; }); }
        }

        /// <summary>
        /// IsWifiOpen already holds the requested state when this runs; confirmation is asked when
        /// the device is reached over Wi‑Fi, and cancelling negates the switch back.
        /// </summary>
        public void OnApplyWIFI(object obj)
        {
            if (DeviceModel != null)
            {
                if (IsSpecificConnection(2))
                {
                    ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                        () =>
                        {
                            SetWifiEnabled();
                        }, () =>
                        {
                            NLogHelper.LogDebug("用户取消更改Wi-Fi开关");
                            IsWifiOpen = !IsWifiOpen;
                        });
                }
                else
                {
                    SetWifiEnabled();
                }
            }
        }

        /// <summary>
        /// Loading and spinning flags cover the whole request; a failure negates the switch back to
        /// its previous state and shows the timeout or generic message.
        /// </summary>
        private void SetWifiEnabled()
        {
            NLogHelper.LogDebug("用户确认更改Wi-Fi开关");
            IsWIFILoading = true;
            IsWIFIBtnRotating = true;
            Bll.Device.NetWorkService.Instance.SetWifiEnabled(IsWifiOpen, result =>
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                if (result != null && result.IsSuccess == true)
                {
                    NLogHelper.LogDebug("设置WIFI开关成功");
                }
                else
                {
                    NLogHelper.LogDebug("设置WIFI开关失败");
                    IsWifiOpen = !IsWifiOpen;
                    if (result?.Code == -1004)
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"),
                        ResultType.Error);
                    else
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"),
                        ResultType.Error);
                }
            });
        }

        /// <summary>
        /// 数据网格选择项变化命令
        /// </summary>
        public ICommand DataGridSelectionChanged
        {
            get { return new DelegateCommand<object>(OnDataGridSelectionChanged, arg => { return true; }); }
        }

        /// <summary>
        /// 数据网格选择项变化处理方法
        /// </summary>
        private void OnDataGridSelectionChanged(object obj)
        {
            // Nothing happens with no selection or an empty list. A connected row only switches to
            // the disconnect button; a Configured row connects at once without confirmation,
            // passing the network name as both of the first two arguments; other rows connect
            // directly when Security contains "NONE" or open the login dialog, with a confirmation
            // when the device is reached over Wi‑Fi.
            if (WifiConfigInfo == null || WifiList.Count <= 0)
            {
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Connected)//已连接
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
            }
            else if (WifiConfigInfo.State == AccessPointState.Configured)//无需输入密码（无密码）直接连接
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                    Bll.Device.NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, WifiConfigInfo.Name, false, "", result =>
                    {
                        if (result != null && result.IsSuccess == true)
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】成功");
                        }
                        else
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                        }
                    });
                }
            }
            else //有网络密码;弹输入密码连接界面
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    // Networks whose Security contains "NONE" are connected without a dialog,
                    // sending an empty second argument and the network's Security value.
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                () =>
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                                    Bll.Device.NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                                    {
                                        if (result != null && result.IsSuccess == true)
                                        {
                                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】成功");
                                        }
                                        else
                                        {
                                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                                        }
                                    });
                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                        }
                        else
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                            Bll.Device.NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                            {
                                if (result != null && result.IsSuccess == true)
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】成功");
                                }
                                else
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                                }
                            });
                        }
                    }
                    else
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                () =>
                                {
                                    WIFILogin();
                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                        }
                        else
                        {
                            WIFILogin();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 数据网格点击右键菜单命令
        /// </summary>
        public ICommand DataGridContextMenuCommand
        {
            get { return new DelegateCommand<object>(OnDataGridContextMenuCommand, arg => { return true; }); }
        }

        /// <summary>
        /// 数据网格点击右键菜单命令处理方法
        /// </summary>
        private void OnDataGridContextMenuCommand(object obj)
        {
            // Same branching as the grid selection handler, except that a Configured row passes an
            // empty second argument with the network's Security, and open networks pass empty
            // strings for both.
            if (WifiConfigInfo == null || WifiList.Count <= 0)
            {
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Connected)//已连接
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
            }
            else if (WifiConfigInfo.State == AccessPointState.Configured)//无需输入密码（无密码）直接连接
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                    Bll.Device.NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, result =>
                    {
                        if (result != null && result.IsSuccess == true)
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功");
                        }
                        else
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败");
                        }
                    });
                }
            }
            else //有网络密码;弹输入密码连接界面
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                () =>
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】开始");
                                    Bll.Device.NetWorkService.Instance.TryConnect(WifiConfigInfo?.Name, "", false, "", result =>
                                    {
                                        if (result != null && result.IsSuccess == true)
                                        {
                                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功");
                                        }
                                        else
                                        {
                                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                                        }
                                    });
                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                        }
                        else
                        {
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                            Bll.Device.NetWorkService.Instance.TryConnect(WifiConfigInfo?.Name, "", false, "", result =>
                            {
                                if (result != null && result.IsSuccess == true)
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功");
                                }
                                else
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败");
                                }
                            });
                        }
                    }
                    else
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                                () =>
                                {
                                    WIFILogin();
                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                        }
                        else
                        {
                            WIFILogin();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the modal login window only for a selected network that is not connected, sized to
        /// the main window and centred on it. Its view model receives the network and, for device
        /// items, a subscription keyed by the device serial; ShowDialog blocks until the window
        /// closes.
        /// </summary>
        private void WIFILogin()
        {
            if (this.WifiConfigInfo != null && this.WifiConfigInfo.State != AccessPointState.Connected)
            {
                NLogHelper.LogDebug("用户确认登录");

                var deviceItemModel = this.DeviceModel as Bll.Model.Device.TreeDeviceItemModel; 
                var wifiLogin = new Brireria.UI.MonitorControl.View.UserControlView.WifiLogin()
                {
                    Owner = Application.Current.MainWindow,
                    ResizeMode = ResizeMode.CanResize,
                    Width = Application.Current.MainWindow.ActualWidth,
                    Height = Application.Current.MainWindow.ActualHeight,
                };
                // The window's DataContext is cast directly to WifiLoginViewModel, so the view
                // must supply that type.
                var wLvm = (WifiLoginViewModel)wifiLogin.DataContext;
                wLvm.UpdateScreenInfo(WifiConfigInfo);
                if (deviceItemModel != null)
                {
                    wLvm.RegisterWifiConnectStateSubscription(deviceItemModel.DeviceModel.Sn);
                }
                wifiLogin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wifiLogin.ShowDialog();
            }
            else
            {
                NLogHelper.LogDebug("WIFI未选中或已连接");
            }
        }

        /// <summary>
        /// 右键菜单项选中命令
        /// </summary>
        public ICommand MenuItemSelectedCommand
        {
            get { return new DelegateCommand<object>(OnMenuItemSelectedCommand, arg => { return true; }); }
        }

        /// <summary>
        /// The name of the network from the last menu action, used to find the row again when no
        /// row is selected.
        /// </summary>
        private string? selectedWifi;

        /// <summary>
        /// 右键菜单项选中命令处理方法
        /// </summary>
        /// <param name="arg"></param>
        public void OnMenuItemSelectedCommand(object arg)
        {
            // With no selected row, the remembered name is looked up in WifiList; if several rows
            // share the name the last match wins. With no remembered name, no match or an empty
            // list, nothing happens.
            if (WifiConfigInfo == null)//第一次右键菜单就选择非第一项时候
            {
                if (WifiList.Count > 0)
                {
                    if (selectedWifi != null)
                    {
                        foreach (var item in WifiList)
                        {
                            if (item.Name == selectedWifi)
                            {
                                WifiConfigInfo = item;
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            if (WifiConfigInfo != null)
            {
                selectedWifi = WifiConfigInfo.Name;
            }
            else
            {
                return;
            }

            // The menu passes "0" to connect, "1" to disconnect and "2" to forget.
            switch (int.Parse((string)arg))//0.连接，1.断开，2.忘记
            {
                case 0:
                    {
                        // Connected or connecting networks are not reconnected. Unlike the grid
                        // handlers, connecting from the menu always asks for confirmation and
                        // always opens the login dialog.
                        if (this.WifiConfigInfo.State == AccessPointState.Connected || this.WifiConfigInfo.State == AccessPointState.Connecting)
                        {
                            return;
                        }
                        ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () =>
                        {
                            NLogHelper.LogDebug("用户确认登录");
                            var wifiLogin = new Brireria.UI.MonitorControl.View.UserControlView.WifiLogin()
                            {
                                Owner = Application.Current.MainWindow,
                                ResizeMode = ResizeMode.CanResize,
                                Width = Application.Current.MainWindow.ActualWidth,
                                Height = Application.Current.MainWindow.ActualHeight,
                            };

                            var wLvm = (WifiLoginViewModel)wifiLogin.DataContext;
                            wLvm.UpdateScreenInfo(WifiConfigInfo);
                            if (DeviceModel is Bll.Model.Device.TreeDeviceItemModel deviceItemModel)
                            {
                                wLvm.RegisterWifiConnectStateSubscription(deviceItemModel.DeviceModel.Sn);
                            }
                            wifiLogin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            wifiLogin.ShowDialog();

                        }, () =>
                        {
                            NLogHelper.LogDebug("用户取消登录");
                        });
                    }
                    break;

                case 1:
                    {
                        NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】开始");
                        Bll.Device.NetWorkService.Instance.Disconnect(WifiConfigInfo.Name, result =>
                        {
                            if (result != null && result.IsSuccess == true)
                            {
                                NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】成功");
                            }
                            else
                            {

                                NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】失败【{result?.Code}】");
                            }
                        });
                    }
                    break;

                case 2:
                    // Forget sends the selected tree item's Id, not the network name; the result
                    // is only logged.
                    Bll.Device.NetWorkService.Instance.Forget(DeviceModel.Id, result =>
                    {
                        if (result != null && result.IsSuccess == true)
                        {
                            NLogHelper.LogDebug($"忘记密码成功");
                        }
                        else
                        {
                            NLogHelper.LogDebug($"忘记密码失败");
                        }
                    });
                    break;

                default:
                    NLogHelper.LogDebug($"未知命令");
                    break;
            }
        }

        public ICommand MenuItemConnectedCommand
        {
            get { return new DelegateCommand<object>(OnMenuItemConnectedCommand, arg => { return true; }); }
        }

        public void OnMenuItemConnectedCommand(object arg)
        {
            // Each connected network gets its own Disconnect request. The ScreenCtl_DisconnectWIFI
            // success message is shown in every callback whatever the result; only the log tells
            // success from failure. Cancelling the confirmation negates IsWifiOpen.
            if (WifiListConnect != null && WifiListConnect.Count > 0)
            {
                if (IsSpecificConnection(2))
                {
                    ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                    () =>
                    {
                        for (int i = 0; i < WifiListConnect.Count; i++)
                        {
                            string wifiName = WifiListConnect[i].Name;
                            NLogHelper.LogDebug($"断开WIFI【{wifiName}】开始");
                            Bll.Device.NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, result =>
                            {
                                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_DisconnectWIFI"),
                                ResultType.Success);
                                if (result != null && result.IsSuccess == true)
                                {
                                    NLogHelper.LogDebug($"断开WIFI【{wifiName}】成功");
                                }
                                else
                                {
                                    NLogHelper.LogDebug($"断开WIFI【{wifiName}】失败");
                                }
                            });
                        }
                    }, () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi开关");
                        IsWifiOpen = !IsWifiOpen;
                    });
                }
                else
                {
                    for (int i = 0; i < WifiListConnect.Count; i++)
                    {
                        // The name is copied into a per-iteration local so each callback logs the
                        // name it belongs to.
                        string wifiName = WifiListConnect[i].Name;
                        NLogHelper.LogDebug($"断开WIFI【{wifiName}】开始");
                        Bll.Device.NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, result =>
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_DisconnectWIFI"),
                                ResultType.Success);
                            if (result != null && result.IsSuccess == true)
                            {
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】成功");
                            }
                            else
                            {
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】失败");
                            }
                        });
                    }
                }
            }
            else
            {
                NLogHelper.LogDebug("断开连接,没有已连接的WIFI");

            }
        }
        public ICommand AddOtherWifi
        {
            get { return new DelegateCommand<object>(OnAddOtherWifi, arg => { return true; }); }
        }

        public void OnAddOtherWifi(object arg)
        {
            if (DeviceModel != null)
            {
                var wifiLogin = new Brireria.UI.MonitorControl.View.UserControlView.WiFiConnect()
                {
                    Owner = Application.Current.MainWindow,
                    ResizeMode = ResizeMode.CanResize,
                    Width = Application.Current.MainWindow.ActualWidth,
                    Height = Application.Current.MainWindow.ActualHeight,
                };
                var wLvm = (WiFiConnectVM)wifiLogin.DataContext;
                wLvm.deviceMpdel = DeviceModel;
                wLvm.RegisterWifiConnectStateSubscription();
                wifiLogin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wifiLogin.ShowDialog();
            }
        }
        #endregion

        #region 网络检测
        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoList
        {
            get { return _networkDetectInfoList; }
            set
            {
                // After the field holds the new collection, PropertyChanged handlers are removed
                // from its current items and its CollectionChanged is subscribed, then buttons are
                // recomputed. Items already in the assigned collection get no PropertyChanged
                // handler here; only items added afterwards do.
                if (SetProperty(ref _networkDetectInfoList, value))
                {
                    ClearNetworkDetectInfoListHandlers();
                    _networkDetectInfoList.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
                    CheckBtnEnable();
                }
            }
        }
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
        private void ClearNetworkDetectInfoListHandlers()
        {
            foreach (var item in _networkDetectInfoList)
            {
                item.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
            }
        }
        /// <summary>
        /// Keeps item subscriptions in step with the collection: removed items are unhooked and
        /// added items hooked, so edits to any row recompute button state.
        /// </summary>
        private void NetworkDetectInfoList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // 移除旧项的事件监听器
            if (e.OldItems != null)
            {
                foreach (NetworkDetectInfo item in e.OldItems)
                {
                    item.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
                }
            }

            // 为新项添加事件监听器
            if (e.NewItems != null)
            {
                foreach (NetworkDetectInfo item in e.NewItems)
                {
                    item.PropertyChanged += NetworkDetectInfo_PropertyChanged;
                }
            }
            CheckBtnEnable();
        }

        /// <summary>
        /// Only Enable, Address and IsURLEdit affect the button rules, so other property changes
        /// are ignored.
        /// </summary>
        private void NetworkDetectInfo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 检查是否是 Enable 属性或其他相关属性发生变化
            if (e.PropertyName == nameof(NetworkDetectInfo.Enable) || e.PropertyName == nameof(NetworkDetectInfo.Address) || e.PropertyName == nameof(NetworkDetectInfo.IsURLEdit))
            {
                CheckBtnEnable();// 调用 CheckBtnEnable 方法
            }
        }

        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoListBack
        {
            get { return _networkDetectInfoListBack; }
            set { this.SetProperty(ref _networkDetectInfoListBack, value); }
        }
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>();
        public NetworkDetectInfo SelectedNDInfo
        {
            get { return _selectedNDInfo; }
            set { this.SetProperty(ref _selectedNDInfo, value); }
        }
        private NetworkDetectInfo _selectedNDInfo;

        /// <summary>
        /// Set to the last row after an add or delete and to the toggled row after an edit; an
        /// empty list gives -1.
        /// </summary>
        public int NewRowIndex
        {
            get { return _newRowIndex; }
            set { this.SetProperty(ref _newRowIndex, value); }
        }
        int _newRowIndex = 0;

        public bool IsNDAddEnable
        {
            get { return _isNDAddEnable; }
            set { this.SetProperty(ref _isNDAddEnable, value); }
        }
        private bool _isNDAddEnable = true;

        public bool IsDetectionBtnEnabled
        {
            get { return _isDetectionBtnEnabled; }
            set { this.SetProperty(ref _isDetectionBtnEnabled, value); }
        }
        private bool _isDetectionBtnEnabled;

        public bool IsDetectionBtnRotating
        {
            get { return _isDetectionBtnRotating; }
            set { this.SetProperty(ref _isDetectionBtnRotating, value); }
        }
        private bool _isDetectionBtnRotating;

        public bool IsDetectionLoading
        {
            get => _isDetectionLoading;
            set => SetProperty(ref _isDetectionLoading, value);
        }
        private bool _isDetectionLoading;

        public bool IsDetectionError
        {
            get => _isDetectionError;
            set => SetProperty(ref _isDetectionError, value);
        }
        private bool _isDetectionError;

        public string DetectionErrorMsg
        {
            get => _DetectionErrorMsg;
            set => SetProperty(ref _DetectionErrorMsg, value);
        }
        private string _DetectionErrorMsg;

        public ICommand SelectChanged
        {
            get
            {
                return new DelegateCommand<object>(OnSelectChanged);
            }
        }

        /// <summary>
        /// Every row other than the selected one, matched by UUID, leaves edit mode, so at most the
        /// selected row stays editable.
        /// </summary>
        private void OnSelectChanged(object obj)
        {
            if (SelectedNDInfo != null)
            {
                foreach (var item in NetworkDetectInfoList)
                {
                    if (item.UUID != SelectedNDInfo.UUID)
                    {
                        item.IsURLEdit = false;
                        NLogHelper.LogDebug("非选中行置为非编辑状态");
                    }
                    else
                    {
                        NLogHelper.LogDebug("选中行置为编辑状态???");
                    }
                }
            }
        }

        public ICommand GetInfo
        {
            get
            {
                return new DelegateCommand<object>(OnGetInfo, arg => true);
            }
        }

        public void OnGetInfo(object obj)
        {
            LoadNetworkDetectInfo();
        }

        public ICommand ApplyND
        {
            get
            {
                return new DelegateCommand<object>(OnApplyND);
            }
        }

        private void OnApplyND(object obj)
        {
            SetNetDetectionInfo();
        }

        /// <summary>
        /// 命令：处理DataGrid的删除，编辑UI操作
        /// </summary>
        public ICommand OperateDelete
        {
            get
            {
                return new DelegateCommand<object>(OnOperateDelete, arg => true);
            }
        }


        /// <summary>
        /// The row is removed first; if no remaining row is enabled, the first one is enabled so
        /// the list never goes out with all addresses disabled.
        /// </summary>
        private void OnOperateDelete(object obj)
        {
            NLogHelper.LogDebug("网络检测参数操作；参数：" + obj.ToString());

            if (obj != null)
            {
                if (obj is NetworkDetectInfo networkDetectInfo)
                {
                    NetworkDetectInfoList.Remove(networkDetectInfo);
                    bool isEn = false;
                    foreach (var item in NetworkDetectInfoList)
                    {
                        if (item.Enable == true)
                        {
                            isEn = true;
                            break;
                        }
                    }
                    if (isEn == false && NetworkDetectInfoList.Count > 0)
                    {
                        NetworkDetectInfoList[0].Enable = true;
                    }
                    CheckBtnEnable();
                    // With the list now empty this becomes -1.
                    NewRowIndex = NetworkDetectInfoList.Count - 1;
                }
            }
        }

        /// <summary>
        /// 命令：处理DataGrid的删除，编辑UI操作
        /// </summary>
        public ICommand OperateEdit
        {
            get
            {
                return new DelegateCommand<object>(OnOperateEdit, arg => true);
            }
        }

        /// <summary>
        /// Only Type 0 rows can be edited. A row with a valid, non-empty address toggles its edit
        /// mode; otherwise the address is checked with IsValidURL and ValidError is set from the
        /// result, leaving edit mode as it is.
        /// </summary>
        private void OnOperateEdit(object obj)
        {
            if (obj != null)
            {
                if (obj is NetworkDetectInfo netDetect)
                {
                    foreach (var item in NetworkDetectInfoList)
                    {
                        if (item.Type == 0)
                        {
                            if (item.UUID == netDetect.UUID)
                            {
                                if (!item.ValidError && !string.IsNullOrEmpty(item.Address))
                                {
                                    item.IsURLEdit = !item.IsURLEdit;
                                    NewRowIndex = NetworkDetectInfoList.IndexOf(item);
                                }
                                else
                                {
                                    //检测url合法性
                                    item.ValidError = !item.IsValidURL(item.Address);
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug($"不可编辑:{item.UUID.ToString()}-{item.Address}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 命令：启用或关闭网络检测地址
        /// </summary>
        public ICommand EnableND
        {
            get
            {
                return new DelegateCommand<object>(OnEnableND);
            }
        }

        /// <summary>
        /// Runs after the toggle has already changed Enable. If that left no row enabled, a warning
        /// is shown and the clicked row is enabled again, so at least one address always stays on.
        /// </summary>
        private void OnEnableND(object obj)
        {
            if (obj != null)
            {
                if (obj is NetworkDetectInfo networkDetectInfo)
                {
                    bool isEn = false;
                    foreach (var item in NetworkDetectInfoList)
                    {
                        if (item.Enable == true)
                        {
                            isEn = true;
                            break;
                        }
                    }
                    if (isEn == false)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_DetectionNeedOne"),
                        ResultType.Warning);
                        NLogHelper.LogDebug("启用或关闭网络检测,最少一个地址启用");
                        var data = NetworkDetectInfoList.FirstOrDefault(x => x.UUID == networkDetectInfo.UUID);
                        if (data != null)
                        {
                            data.Enable = true;
                        }
                        else
                        {
                            NLogHelper.LogDebug($"未找到选中项:{networkDetectInfo.Address}");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 命令：添加网络检测网址
        /// </summary>
        public ICommand AddNDInfo
        {
            get
            {
                return new DelegateCommand<object>(OnAddNDInfo);
            }
        }


        /// <summary>
        /// New rows are user rows (Type 0), enabled, deletable and already in edit mode with an
        /// empty address; Index is count + 1, so the first row of an empty list gets 1. The empty
        /// address and edit mode then keep Add and Apply disabled until the row is completed.
        /// </summary>
        private void OnAddNDInfo(object obj)
        {
            NetworkDetectInfo networkDetectInfo = new NetworkDetectInfo
            {
                Index = NetworkDetectInfoList?.Count() + 1 ?? 1,
                Address = string.Empty,
                Enable = true,
                Type = 0,
                IsDelete = true,
                IsEdit = true,
                IsURLEdit = true,
                UUID = Guid.NewGuid(),
            };

            if (NetworkDetectInfoList == null)
            {
                NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
            }
            NetworkDetectInfoList.Add(networkDetectInfo);
            CheckBtnEnable();
            NewRowIndex = NetworkDetectInfoList.Count - 1;
        }

        /// <summary>
        /// 加载网络检测信息
        /// </summary>
        private void LoadNetworkDetectInfo()
        {
            // The apply button is not spinning while reading; on success it is turned off and
            // GetNDValue rebuilds the list and the baseline.
            IsDetectionBtnRotating = false;
            IsDetectionError = false;
            IsDetectionLoading = true;
            Bll.Device.NetWorkService.Instance.GetNetDetectionInfo(result =>
             {
                 IsDetectionLoading = false;
                 if (result != null && result.IsSuccess == true)
                 {
                     IsDetectionError = false;
                     IsDetectionBtnEnabled = false;
                     NLogHelper.LogDebug("获取网络检测成功");
                     if (result.Data != null)
                     {
                         GetNDValue(result.Data);
                     }
                 }
                 else
                 {
                     IsDetectionError = true;
                     NLogHelper.LogDebug("获取网络检测失败");
                     if (result?.Code == -1004)
                         DetectionErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                     else
                     DetectionErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                 }
             });
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the rebuild has finished on the UI thread, so the deep
        /// copy below sees the complete list.
        /// </summary>
        private void GetNDValue(NetworkDetection nd)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (NetworkDetectInfoList == null)
                {
                    NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
                }
                NetworkDetectInfoList?.Clear();
                foreach (var item in nd.networkConfigs)
                {
                    // Index is evaluated before Add, so rows are numbered from 1: with an empty
                    // list the first row gets 0 + 1.
                    NetworkDetectInfoList.Add(new NetworkDetectInfo
                    {
                        Address = item.address,
                        Enable = item.enable,
                        Type = item.type,
                        IsDelete = false,
                        IsEdit = false,
                        IsURLEdit = false,
                        UUID = Guid.NewGuid(),
                        Index = NetworkDetectInfoList.Count + 1
                    });
                }
                // Type 0 rows become deletable and editable; Type 2 rows show the localized
                // CloudPlatform label in place of their address.
                foreach (var item in NetworkDetectInfoList)
                {
                    if (item.Type == 0)
                    {
                        item.IsDelete = true;
                        item.IsEdit = true;
                    }
                    else if (item.Type == 2)
                    {
                        item.Address = ResourceDictionaryManager.GetResource("CloudPlatform");
                    }
                }
            });
            // The baseline is deep-cloned after the label replacement, so it holds the same
            // display text and a fresh load compares equal.
            NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());

            CheckBtnEnable();
        }

        /// <summary>
        /// Rows with a blank address are removed before sending; the loop works on a copy because
        /// removing from the collection being enumerated would throw.
        /// </summary>
        private void SetNetDetectionInfo()
        {
            IsDetectionBtnRotating = true;
            IsDetectionBtnEnabled = false;
            NetworkDetection networkDetection = new NetworkDetection();
            ObservableCollection<NetworkDetectInfo> observableCollection = new ObservableCollection<NetworkDetectInfo>();
            foreach (var item in NetworkDetectInfoList)
            {
                observableCollection.Add(item);
            }
            foreach (var item in observableCollection)
            {
                if (string.IsNullOrWhiteSpace(item.Address))
                {
                    NetworkDetectInfoList.Remove(item);
                    IsNDAddEnable = true;
                }
            }
            foreach (var item in NetworkDetectInfoList)
            {
                networkDetection.networkConfigs.Add(new NetworkConfig { address = item.Address, enable = item.Enable, type = item.Type });
            }
            // Type 2 rows carry a display label instead of an address, so their address is sent as
            // an empty string.
            foreach (var item in networkDetection.networkConfigs)
            {
                if (item.type == 2)
                {
                    item.address = "";
                }
            }
            Bll.Device.NetWorkService.Instance.SetNetDetectionInfo(networkDetection, result =>
            {
                IsDetectionBtnRotating = false;
                if (result != null && result.IsSuccess == true)
                {
                    // On success the baseline is re-cloned from the list just sent; on failure the
                    // button is turned back on so the same data can be retried.
                    NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());

                    NLogHelper.LogDebug("设置网络检测成功");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"),
                        ResultType.Success);
                }
                else
                {
                    IsDetectionBtnEnabled = true;
                    NLogHelper.LogDebug("设置网络检测失败");
                    if (result?.Code == -1004)
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"),
                        ResultType.Error);
                    else
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"),
                        ResultType.Error);
                }
            });
        }
        /// <summary>
        /// 检查按钮可用性
        /// </summary>
        private void CheckBtnEnable()
        {
            CheckUsingBtnEnable();
            CheckAddBtnEnable();
        }

        /// <summary>
        /// Apply needs every row to be valid, non-empty and out of edit mode, and the list to
        /// differ from the baseline. Rows are paired by position with Zip, so a reorder counts as a
        /// change. Example: three loaded rows with one toggled off give a false pair and enable the
        /// button; toggling it back disables it.
        /// </summary>
        private void CheckUsingBtnEnable()
        {
            // Check if any item has ValidError set to true
            bool hasInvalidItem = NetworkDetectInfoList.Any(item => item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);

            // Compare the current and previous lists for changes
            bool isDifferent = NetworkDetectInfoList.Count != NetworkDetectInfoListBack.Count ||
                               NetworkDetectInfoList.Zip(NetworkDetectInfoListBack, (a, b) => a.EqualsByAddressAndEnable(b)).Any(diff => !diff);

            // Set the button enabled state if there are no invalid items and there is a difference
            IsDetectionBtnEnabled = !hasInvalidItem & isDifferent;
            NLogHelper.LogDebug("更新网络检测应用可用性：" + (IsDetectionBtnEnabled));
        }
        /// <summary>
        /// Add is allowed while there are fewer than three user rows (Type 0) and no row is
        /// invalid, empty or being edited; Type 2 and other rows do not count toward the three.
        /// </summary>
        private void CheckAddBtnEnable()
        {
            // Check if any item has ValidError set to true
            bool hasInvalidItem = NetworkDetectInfoList.Any(item => item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);

            // Check if there are fewer than 3 items
            bool hasFewerThanThreeItems = NetworkDetectInfoList.Where(x => x.Type == 0).ToList().Count < 3;

            // Set the button enabled state if there are no invalid items and there are fewer than 3 items
            IsNDAddEnable = hasFewerThanThreeItems && !hasInvalidItem;
            NLogHelper.LogDebug("更新网络检测应用可用性：" + (IsNDAddEnable));
        }
        #endregion

        #region 公共
        /// <summary>
        /// 弹出确认对话框
        /// </summary>
        private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action? confirmCallback = null, Action? cancelCallback = null)
        {
            // The dialog is modal, so callers can read flags set by its callbacks right after this
            // returns. Empty text falls back to the generic warning strings. If the window's
            // DataContext is not a DialogBoxViewModel, nothing is shown and neither callback runs.
            var dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogVm)
            {
                dialogVm.SetDialogType(dialogType, "");
                if (string.IsNullOrEmpty(content))
                {
                    content = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarning");
                }
                if (string.IsNullOrEmpty(contentTip))
                {
                    contentTip = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarningmsg");
                }
                dialogVm.Content = content;
                dialogVm.ContentTip = contentTip;
                dialogVm.TipsVisibility = Visibility.Visible;
                dialogVm.CancelCallback = cancelCallback;
                dialogVm.ConfirmCallback = confirmCallback;
                dialogWindow.ShowDialog();
            }
        }

        /// <summary>
        /// 判断当前是否通过指定方式连接设备（0:有线，1:AP，2:WIFI），是则需要二次确认
        /// </summary>
        private bool IsSpecificConnection(int connectionType)
        {
            // Returns false for group selections and unknown types. With IpBeans present, the
            // entry whose ip equals the device's connection address decides by its type, and no
            // matching entry gives false.
            bool isSpecific = false;
            if (DeviceModel is Bll.Model.Device.TreeDeviceItemModel treeDeviceItemModel)
            {
                switch (connectionType)
                {
                    case 0:
                        // Without IpBeans, Ethernet is assumed when the connection address equals
                        // lastIP from the last wired read-back.
                        if (treeDeviceItemModel.DeviceModel.IpBeans != null)
                        {
                            var connectInfo = treeDeviceItemModel.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                            isSpecific = connectInfo?.type == DeviceConnectType.Ethernet;
                        }
                        else
                        {
                            isSpecific = DeviceModel.IpAddress == lastIP;
                        }
                        break;

                    case 1:
                        if (treeDeviceItemModel.DeviceModel.IpBeans != null)
                        {
                            var connectInfo = treeDeviceItemModel.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                            isSpecific = connectInfo?.type == DeviceConnectType.Ap;
                        }
                        else
                        {
                            // Without IpBeans, the AP is assumed when the address differs from
                            // lastIP and contains either of the two 192.168 prefixes in the code;
                            // the Wi‑Fi case below takes addresses that differ from lastIP and
                            // contain neither. Example: an address equal to lastIP makes only type
                            // 0 true.
                            isSpecific = DeviceModel.IpAddress != lastIP
                                && (DeviceModel.IpAddress.IndexOf("192.168.41") != -1 || DeviceModel.IpAddress.IndexOf("192.168.42") != -1);
                        }
                        break;

                    case 2:
                        if (treeDeviceItemModel.DeviceModel.IpBeans != null)
                        {
                            var connectInfo = treeDeviceItemModel.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                            isSpecific = connectInfo?.type == DeviceConnectType.Wifi;
                        }
                        else
                        {
                            isSpecific = DeviceModel.IpAddress != lastIP
                                && DeviceModel.IpAddress.IndexOf("192.168.41") == -1
                                && DeviceModel.IpAddress.IndexOf("192.168.42") == -1;
                        }
                        break;

                    default:
                        isSpecific = false;
                        break;
                }
            }
            NLogHelper.LogDebug($"当前连接类型：{connectionType}，是否二次确认：{isSpecific}");
            return isSpecific;
        }
        #endregion

        /// <summary>
        /// Member is the displayed text and Mvalue the number used for comparison and sending;
        /// Svalue is filled only for channel entries.
        /// </summary>
        public class MemberValue
        {
            public string Member { get; set; }

            public int Mvalue { get; set; }

            public string Svalue { get; set; }
        }

    }
}
