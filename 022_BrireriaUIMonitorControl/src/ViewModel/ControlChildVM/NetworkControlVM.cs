/*
 * Drives a network settings panel for the device picked in a tree, with tab 0 for the DHCP/IP
 * settings, 1 for WIFI, 2 for FourGVM and 3 for AP. Choosing a tree item removes the old device's
 * web socket handlers and resets the connection flags. For a device it then sets the device on
 * NetWorkService, loads every section, starts the WIFI polling loop and subscribes to NetState
 * messages. Apply and read-back act only on the current tab, plus network detection. Property
 * changes are compared against a stored baseline to decide whether apply buttons are enabled.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Utils.Helper;
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    using Helper = Brireria.Base.Utils.Helper;

    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// Passed on every register and unregister call, so only the handlers this view model added
        /// for a device's topics are removed.
        /// </summary>
        private const string WsHandlerTag = nameof(NetworkControlVM);
        /// <summary>
        /// Last NetworkType from a NetState message; -1 until the first message arrives. Each new
        /// value is also passed to _currentStatusAction.
        /// </summary>
        private int _currentStatus = -1;
        /// <summary>
        /// Optional callback run with every new network type; a null value is skipped through the
        /// null-conditional invoke.
        /// </summary>
        private Action<int> _currentStatusAction;
        private int _selectIndex = 0;
        private bool _isWireConnectedNoWeb = false;
        private bool _isSupportDetection;
        private bool _isWireConnected = false;
        private bool _isSupportWireConnected = false;
        private bool _isWifiConnected = false;
        private bool _isSupportWifiConnected = false;
        private bool _is4GConnected = false;
        public bool IsNetworkPageVisible;

        /// <summary>
        /// 切到网络tab是选中对象是
        /// </summary>
        private TreeItemModel _deviceModel;

        /// <summary>
        /// Guards the WIFI polling loop. OnTimeGetWifiList starts no second loop while this is
        /// true, and setting it false (group selected, unload) ends the running loop after its
        /// current wait.
        /// </summary>
        public bool IsTimerrunning;

        /// <summary>
        /// Each loop start captures an incremented value and keeps running only while the counter
        /// still equals it. It is changed with Interlocked and read with Volatile because the loop
        /// runs on a background task.
        /// </summary>
        private int _wifiPollGeneration;

        /// <summary>
        /// Index used by OnApply and LoadSingleData: 0 is DHCP/IP, 1 WIFI, 2 FourGVM, 3 AP.
        /// </summary>
        public int SelectTabIndex
        {
            get => _selectIndex;
            set
            {
                _selectIndex = value;
                RaisePropertyChanged("SelectTabIndex");
            }
        }
        /// <summary>
        /// Unlike the SetProperty-based properties below, these setters raise PropertyChanged on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsWireConnectedNoWeb
        {
            get => _isWireConnectedNoWeb;
            set
            {
                _isWireConnectedNoWeb = value;
                RaisePropertyChanged("IsWireConnectedNoWeb");
            }
        }
        public bool IsSupportDetection
        {
            get => _isSupportDetection;
            set
            {
                _isSupportDetection = value;
                RaisePropertyChanged("IsSupportDetection");
            }
        }
        public bool IsWireConnected
        {
            get => _isWireConnected;
            set
            {
                _isWireConnected = value;
                RaisePropertyChanged("IsWireConnected");
            }
        }
        public bool IsSupportWireConnected
        {
            get => _isSupportWireConnected;
            set
            {
                _isSupportWireConnected = value;
                RaisePropertyChanged("IsSupportWireConnected");
            }
        }
        public bool IsWifiConnected
        {
            get => _isWifiConnected;
            set
            {
                _isWifiConnected = value;
                RaisePropertyChanged("IsWifiConnected");
            }
        }
        public bool IsSupportWifiConnected
        {
            get => _isSupportWifiConnected;
            set
            {
                _isSupportWifiConnected = value;
                RaisePropertyChanged("IsSupportWifiConnected");
            }
        }
        public bool Is4GConnected
        {
            get => _is4GConnected;
            set
            {
                _is4GConnected = value;
                RaisePropertyChanged("Is4GConnected");
            }
        }
        public FourGViewModel FourGVM { get; set; }
        public override string GetTitle()
        {
            return Helper.ResourceDictionaryManager.GetResource("Control_Network");
        }
        /// <summary>
        /// Each tab is applied only when its button is enabled, except tab 2, which always executes
        /// the FourGVM command. Tab 1 applies nothing here. Network detection is applied on any tab
        /// when its button is enabled. The calls are not awaited, and the returned task is always
        /// already completed with false.
        /// </summary>
        public override Task<bool> OnApply()
        {
            switch (SelectTabIndex)
            {
                case 0:
                    if (IsOnLineBtnEnabled)
                    {
                        OnDHCPSet(null);
                    }
                    break;
                case 2:
                    FourGVM.ApplyDeviceKeyCommand.Execute(null);
                    break;
                case 3:
                    if (IsAPBtnEnabled)
                    {
                        OnApply(null);
                    }
                    break;
            }
            if (IsDetectionBtnEnabled)
            {
                OnApplyND(null);
            }
            return Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Reloads the current tab and the detection info. The result is always false.
        /// </summary>
        public override Task<bool> OnReadBack()
        {
            LoadSingleData();
            return Task.FromResult<bool>(false);
        }
        /// <summary>
        /// An index outside 0..3 reloads only the network detection info.
        /// </summary>
        public void LoadSingleData()
        {
            switch (SelectTabIndex)
            {
                case 0:
                    LoadOnLineInfo();
                    break;
                case 1:
                    OnLoadWIFI();
                    break;
                case 2:
                    FourGVM.LoadedCommand.Execute(null);
                    break;
                case 3:
                    onLoadAPInfo();
                    break;
            }
            LoadNetworkDetectInfo();
        }

        /// <summary>
        /// Removing each handler before adding it keeps at most one registration of it for this
        /// instance.
        /// </summary>
        public NetworkControlVM()
        {
            NLogHelper.LogDebug("网络控制VM构造");
            DHCPList = new ObservableCollection<MemberValue>(GetDHCPList());
            ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
            ApPowerModeList = new ObservableCollection<MemberValue>(GetApPowerModeType());
            WSGpsModel = new WSGpsInfo();
            Config.CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            Config.CommonAppConfig.AppLanguageChanged += LanguageChanged;

            Config.CommonAppConfig.AppThemeTypeChanged -= ThemeTypeChanged;
            Config.CommonAppConfig.AppThemeTypeChanged += ThemeTypeChanged;
        }

        /// <summary>
        /// A theme change reloads only the online (DHCP/IP) info.
        /// </summary>
        private void ThemeTypeChanged(object sender, Config.AppThemeType e)
        {
            LoadOnLineInfo();
        }

        /// <summary>
        /// Rebuilds the lists so their text follows the new language, then reselects entries by
        /// their remembered Mvalue rather than by object, because the old objects are gone.
        /// </summary>
        private void LanguageChanged(object sender, Config.LanguageType e)
        {
            DHCPList = new ObservableCollection<MemberValue>(GetDHCPList());
            ChannelList = new ObservableCollection<MemberValue>(GetChannelList());

            // Falls back to the first entry when the remembered value is absent. For example, a
            // record of -1 selects index 0. An empty list would throw here.
            DHCPSelect = DHCPList.FirstOrDefault(x => x.Mvalue == _DHCPSelectRecordMValue) == null ? DHCPList[0] : DHCPList.FirstOrDefault(x => x.Mvalue == _DHCPSelectRecordMValue);

            Channel = ChannelList.FirstOrDefault(x => x.Mvalue == _channelMValueRecord) == null ? ChannelList[0] : ChannelList.FirstOrDefault(x => x.Mvalue == _channelMValueRecord);

            // The detection entry with Type 2 gets its address text relocalized; if there is no
            // such entry, nothing changes.
            var model = NetworkDetectInfoList.FirstOrDefault(x => x.Type == 2);
            if (model != null)
            {
                model.Address = Helper.ResourceDictionaryManager.GetResource("CloudPlatform");
            }
            OnLoadFourG();
        }

        /// <summary>
        /// Loads every section regardless of the selected tab. The polling start is skipped if a
        /// loop is already running.
        /// </summary>
        public void LoadData()
        {
            NLogHelper.LogDebug("网络控制初始化加载数据");
            LoadOnLineInfo();
            OnLoadFourG();
            onLoadAPInfo();
            OnLoadWIFI();
            OnTimeGetWifiList();
            LoadNetworkDetectInfo();
            LoadGPSInfo();
        }

        /// <summary>
        /// 切到网络tab是选中对象是
        /// </summary>
        public TreeItemModel DeviceModel
        {
            get => _deviceModel;
            set => SetProperty(ref _deviceModel, value);
        }
        /// <summary>
        /// Reads the previous device's Sn before DeviceModel is replaced, so the handlers
        /// unregistered are the old device's. Connection flags are reset before anything loads. A
        /// non-device item clears DeviceModel, stops polling and turns off the support flags.
        /// </summary>
        public override void OnTreeItemModelChanged(TreeItemModel model)
        {

            string sn = (DeviceModel as TreeDeviceItemModel)?.DeviceModel.Sn;
            base.OnTreeItemModelChanged(model);
            UnregisterDeviceNetAndGpsTopics(sn);
            IsWifiConnected = false;
            IsWireConnected = false;
            NLogHelper.LogDebug("选中变更了，网络控制，当前选中是:" + model?.Name);

            if (model is TreeDeviceItemModel deviceModel)
            {
                DeviceModel = deviceModel;
                // Wired and WIFI support both follow VideoVersion2 and become false when any link
                // in the chain is null. A later NetState message sets both to true.
                IsSupportWireConnected = deviceModel.DeviceModel?.SFConfig?.ConfigInfo?.VideoSource?.VideoVersion2 ?? false;
                IsSupportWifiConnected = IsSupportWireConnected;

                // The service gets the device both before LoadData and after it, so loads
                // triggered here see the new device.
                Bll.Device.NetWorkService.Instance.SetDeviceModel(deviceModel.DeviceModel);

                // When SFConfig is null, IsSupportDetection keeps the previous device's value.
                if (deviceModel.DeviceModel?.SFConfig != null)
                {
                    IsSupportDetection = deviceModel.DeviceModel.SFConfig.ConfigInfo?.Network.IsSupportDetection ?? false;
                }

                LoadData();
                Bll.Device.NetWorkService.Instance.SetDeviceModel(deviceModel.DeviceModel);
                Subcribe();
            }
            else
            {
                NLogHelper.LogDebug("选中分组，网络控制，不处理:" + model?.Name);
                DeviceModel = null;
                IsTimerrunning = false;
                IsSupportWireConnected = false;
                IsSupportWifiConnected = false;
            }
        }
        /// <summary>
        /// Does nothing without a selected device or with an empty Sn. Otherwise it registers the
        /// NetState handler under WsHandlerTag.
        /// </summary>
        public void Subcribe()
        {
            if (DeviceModel is not TreeDeviceItemModel de || string.IsNullOrEmpty(de.DeviceModel.Sn))
            {
                return;
            }

            WebSocketManager.Instance.RegisterTopicHandler(de.DeviceModel?.Sn, MessageTopic.NetState,
                true, (topic, sn, data) =>
                {
                    // The payload is UTF-8 JSON turned into WSMessage<WSNetworkState>. Receiving
                    // any such message marks wired and WIFI as supported, even when the device
                    // config said otherwise.
                    if (topic == MessageTopic.NetState.ToString())
                    {
                        IsSupportWifiConnected = true;
                        IsSupportWireConnected = true;
                        var message = Helper.iJsonConvert.DeserializeObject<WSMessage<WSNetworkState>>(Encoding.UTF8.GetString(data.Span));
                        NLogHelper.LogDebug($"收到消息:{message}");
                        var device_net = message?.data;
                        if (device_net != null)
                        {
                            NLogHelper.LogDebug("收到消息device_net:" + Helper.iJsonConvert.SerializeObject(device_net, Formatting.Indented));
                            // Exactly one flag becomes true for NetworkType 0, 1 or 3. For
                            // example, 1 sets IsWireConnected and clears the other two, while 2
                            // clears all three. IsWifiConnected is not touched here.
                            IsWireConnectedNoWeb = device_net.NetworkType == 0;
                            IsWireConnected = device_net.NetworkType == 1;
                            Is4GConnected = device_net.NetworkType == 3;
                            _currentStatus = device_net.NetworkType;
                            _currentStatusAction?.Invoke(_currentStatus);
                        }
                    }
                }, WsHandlerTag);

        }

        /// <summary>
        /// Does nothing for a null or empty Sn. Otherwise it removes both the NetState and GPSInfo
        /// handlers registered under this tag for that device.
        /// </summary>
        private void UnregisterDeviceNetAndGpsTopics(string sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            WebSocketManager mgr = WebSocketManager.Instance;
            mgr.UnregisterTopicHandler(sn, MessageTopic.NetState, WsHandlerTag);
            mgr.UnregisterTopicHandler(sn, MessageTopic.GPSInfo, WsHandlerTag);
        }

        /// <summary>
        /// Stops polling and drops the current device's topic handlers, but keeps DeviceModel.
        /// </summary>
        public override void OnUnLoad()
        {
            base.OnUnLoad();

            NLogHelper.LogDebug("网络控制VM，卸载");
            IsTimerrunning = false;

            if (DeviceModel is TreeDeviceItemModel deviceModel && !string.IsNullOrEmpty(deviceModel.DeviceModel.Sn))
            {
                UnregisterDeviceNetAndGpsTopics(deviceModel.DeviceModel.Sn);
            }
        }

        /// <summary>
        /// Polls the WIFI list on a background task and paces each round to _timersyscle seconds,
        /// measured from the round's start. For example, a fetch of 0.3 s with a cycle of 2 waits
        /// round(1.7*1000) = 1700 ms. A slow fetch that already passed the cycle starts the next
        /// round at once.
        /// </summary>
        private void OnTimeGetWifiList()
        {
            if (IsTimerrunning)
            {
                return;
            }

            IsTimerrunning = true;
            int generation = System.Threading.Interlocked.Increment(ref _wifiPollGeneration);
            Helper.TaskAsyncHelper.Run<bool>(() =>
            {
                while (IsTimerrunning && generation == System.Threading.Volatile.Read(ref _wifiPollGeneration))
                {
                    DateTime now = DateTime.Now;
                    var res = Bll.Device.NetWorkService.Instance.GetWifiListSync();
                    // A failed or null response is only logged, and the list keeps its previous
                    // content until a later round succeeds.
                    if (res != null && res.IsSuccess)
                    {
                        UpdateWiFiList(res.Data.WifiList);
                        NLogHelper.LogDebug("获取WIFI列表接口返回【成功】:数量" + res.Data.WifiList.Count);
                    }
                    else
                    {
                        NLogHelper.LogDebug("获取WIFI列表接口返回【失败】" + res);
                    }

                    try
                    {
                        double sysResult = DateTime.Now.Subtract(now).TotalSeconds;
                        if (sysResult < _timersyscle)
                        {
                            Task.Delay((int)Math.Round((_timersyscle - sysResult) * 1000)).Wait();
                        }
                    }
                    catch (Exception)
                    {

                        Task.Delay(_timersyscle * 1000).Wait();
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Field changes are ignored while IsOnLineLoading or IsAPLoading is set, so filling the
        /// fields from the device does not enable the buttons.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (!IsOnLineLoading)
            {
                switch (e.PropertyName)
                {
                    case "DHCPSelect":
                    case "Ip":
                    case "SubnetMask":
                    case "Gateway":
                    case "Dns":
                    case "DnsT":
                        if (EthernetConfigBack != null)
                        {
                            // Enables the online button when any field differs from
                            // EthernetConfigBack. Mvalue 0 is compared as DHCP enabled. Dns is
                            // compared with the first stored entry and DnsT with the last, so with
                            // a single stored entry both must equal it.
                            if (((DHCPSelect.Mvalue == 0) != EthernetConfigBack.DHCPEnabled)
                                || Ip != EthernetConfigBack.IpAddress
                                || SubnetMask != EthernetConfigBack.SubnetMask
                                || Gateway != EthernetConfigBack.DefaultGateway
                                || Dns != EthernetConfigBack.Dns.First()
                                || DnsT != EthernetConfigBack.Dns.Last()
                                )
                            {
                                IsOnLineBtnEnabled = true;
                            }
                            else
                            {
                                IsOnLineBtnEnabled = false;
                            }
                        }
                        else
                        {
                            // Without a baseline, the online button stays disabled.
                            IsOnLineBtnEnabled = false;
                        }
                        break;
                }
            }
            if (!IsAPLoading)
            {
                switch (e.PropertyName)
                {
                    // AP field changes delegate the enable decision to RefreshApApplyState.
                    case "Name":
                    case "PassWord":
                    case "IsApWallOpen":
                    case "IsAPOpen":
                    case "Channel":
                    case "ApPowerMode":
                        RefreshApApplyState();
                        break;
                }
            }
        }

        #region property

        private bool _isParamEnabled;
        public bool IsParamEnabled
        {
            get => _isParamEnabled;
            set => this.SetProperty(ref _isParamEnabled, value);
        }

        private string _ip;
        public string Ip
        {
            get => _ip;
            set => SetProperty(ref _ip, value);
        }

        private string _subnetMask;
        public string SubnetMask
        {
            get => _subnetMask;
            set => SetProperty(ref _subnetMask, value);
        }

        private string _gateway;
        public string Gateway
        {
            get => _gateway;
            set => SetProperty(ref _gateway, value);
        }

        private string _dns;
        public string Dns
        {
            get => _dns;
            set => SetProperty(ref _dns, value);
        }

        private bool _isIPEnabled;
        public bool IsIPEnabled
        {
            get => _isIPEnabled;
            set => SetProperty(ref _isIPEnabled, value);
        }

        private string lastIP;

        private string _dnsT;
        /// <summary>
        /// 替代DNS
        /// </summary>
        public string DnsT
        {
            get => _dnsT;
            set => SetProperty(ref _dnsT, value);
        }
        private bool _isSupportMultiDns;
        /// <summary>
        /// 多DNS配置
        /// </summary>
        public bool IsSupportMultiDns
        {
            get => _isSupportMultiDns;
            set => SetProperty(ref _isSupportMultiDns, value);
        }

        /// <summary>
        /// Starts enabled; the first comparison in OnPropertyChanged after loading decides its
        /// state.
        /// </summary>
        private bool _isOnLineBtnEnabled = true;
        public bool IsOnLineBtnEnabled
        {
            get => _isOnLineBtnEnabled;
            set => SetProperty(ref _isOnLineBtnEnabled, value);
        }


        private bool _isOnLineBtnRotating;
        public bool IsOnLineBtnRotating
        {
            get => _isOnLineBtnRotating;
            set => SetProperty(ref _isOnLineBtnRotating, value);
        }

        /// <summary>
        /// While true, OnPropertyChanged skips the baseline comparison for the DHCP/IP fields.
        /// </summary>
        private bool _isOnLineLoading;
        public bool IsOnLineLoading
        {
            get => _isOnLineLoading;
            set => SetProperty(ref _isOnLineLoading, value);
        }

        private bool _isOnLineError;
        public bool IsOnLineError
        {
            get => _isOnLineError;
            set => SetProperty(ref _isOnLineError, value);
        }

        private string _OnLineErrorMsg;
        public string OnLineErrorMsg
        {
            get => _OnLineErrorMsg;
            set => SetProperty(ref _OnLineErrorMsg, value);
        }


        private ObservableCollection<MemberValue> _DHCPList;
        public ObservableCollection<MemberValue> DHCPList
        {
            get => _DHCPList;
            set => SetProperty(ref _DHCPList, value);
        }

        /// <summary>
        /// IP配置模式显示
        /// </summary>
        private int _DHCPSelectRecordMValue;

        private MemberValue _DHCPSelect;
        public MemberValue DHCPSelect
        {
            get => _DHCPSelect;
            set
            {
                if (value != null && _DHCPSelectRecordMValue != value.Mvalue)
                {
                    _DHCPSelectRecordMValue = value.Mvalue;
                }
                SetProperty(ref _DHCPSelect, value);
            }
        }



        private EthernetConfiguration _ethernetConfig;
        public EthernetConfiguration EthernetConfig
        {
            get => _ethernetConfig;
            set => SetProperty(ref _ethernetConfig, value);
        }

        /// <summary>
        /// Baseline that OnPropertyChanged compares the edited DHCP/IP fields against. When it is
        /// null, the apply button is disabled.
        /// </summary>
        private EthernetConfiguration _ethernetConfigBack;
        public EthernetConfiguration EthernetConfigBack
        {
            get => _ethernetConfigBack;
            set => SetProperty(ref _ethernetConfigBack, value);
        }


        #endregion

        #region 命令
        /// <summary>
        /// Each access builds a new command, which can always execute and reloads the online info.
        /// </summary>
        public ICommand DHCPGet
        {
            get
            {
                return new DelegateCommand<object>((x) => OnDHCPGet(x), (arg) => true);
            }
        }

        /// <summary>
        /// 获取设备配置信息
        /// </summary>
        /// <param name="obj"></param>
        public void OnDHCPGet(object obj)
        {
            LoadOnLineInfo();
        }

        #endregion

        #region AP

        private WifiApDescription _apInfo;
        private string _suffix;
        private bool _pwdVisable;
        private string _name;
        private string _nameBack;
        private string _passWord;
        private string _passWordBack;
        private bool _isApWallOpen;
        private bool _isApWallOpenBack;
        private bool _isAPOpen = true;
        private bool _isAPOpenBack = true;

        private ObservableCollection<MemberValue> _channelList;
        private MemberValue _channel;
        private MemberValue _channelBack;
        /// <summary>
        /// -1 makes LanguageChanged fall back to ChannelList[0] until a channel has been recorded.
        /// </summary>
        private int _channelMValueRecord = -1;
        private bool _isChannelDisplay;
        private bool _IsApPowerDisplay;
        private ObservableCollection<MemberValue> _apPowerModeList;
        private MemberValue _apPowerMode;
        private MemberValue _apPowerModeBack;
        private bool _isAPBtnEnabled = true;
        private bool _isAPBtnRotating;
        private bool _isAPLoading;
        private bool _isAPError;
        private string _APErrorMsg;
        #endregion

        private int _loadingCount;

        public bool _isSettingPassword = false;
        private bool _isShow4G;
        private bool _isGPSExsit;
        private bool _isGPSReading;
        private WSGpsInfo _wsGpsModel;
        /// <summary>
        /// 是否wifi打开
        /// </summary>
        private bool _isWifiOpen;

        /// <summary>
        ///连接界面是否设置显示
        /// </summary>
        private Visibility _isVisible;
        private PostChannel _terminalPostChannel;

        /// <summary>
        /// 无线保存当前界面WIFI连接数据
        /// </summary>
        private Visibility _connectVisibleValue;

        /// <summary>
        /// 无线断开
        /// </summary>
        private Visibility _disConnectVisibleValue;

        private Visibility _forgetPWVisibleValue;
        private ObservableCollection<WifiConfigInfo> _wifiListConnect;
        private ObservableCollection<WifiConfigInfo> _wifiList;
        private string _wifiFilter;
        private bool _iswifilistempty;
        private bool _iswifilistConnectempty = true;
        private bool _isWIFIBtnEnabled;
        private bool _isWIFIBtnRotating;
        private bool _isWIFILoading;
        private bool _isWIFIError;
        private string _WIFIErrorMsg;

        /// <summary>
        /// Created up front, so the field is not null before any WIFI data loads.
        /// </summary>
        private WifiConfigInfo _wifiConfigInfo = new WifiConfigInfo();
        private bool _isDetectionBtnEnabled;
        private bool _isDetectionBtnRotating;
        private bool _isDetectionLoading;
        private bool _isDetectionError;
        private string _DetectionErrorMsg;
        private string selectedWifi;

        private NetworkDetectInfo _selectedNDInfo;
        /// <summary>
        /// Both detection lists start empty rather than null, so lookups such as the Type 2 search
        /// in LanguageChanged have a collection to search.
        /// </summary>
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoList =
            new ObservableCollection<NetworkDetectInfo>();
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoListBack =
            new ObservableCollection<NetworkDetectInfo>();

        private int _newRowIndex;
        /// <summary>
        /// Starts enabled before any detection data loads.
        /// </summary>
        private bool _isNDAddEnable = true;
    }
}
