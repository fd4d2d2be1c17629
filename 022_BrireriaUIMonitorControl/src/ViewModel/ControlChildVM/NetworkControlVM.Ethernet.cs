/*
 * Reads, edits and writes a selected device's wired Ethernet settings and loads its wireless
 * access-point settings, all through the shared NetworkLib.Instance service. The wired path runs
 * LoadOnLineInfo to fetch, validate and bind the first Ethernet entry, and OnDHCPSet to check the
 * edited fields, build a one-entry EthernetListData and hand it to SetEthernetInfo.
 * EthernetConfigBack holds the configuration last read from or accepted by the device.
 * IsOnLineBtnEnabled is cleared after a load or a successful write and set again by an IP edit or
 * a failed write. The AP path starts with onLoadAPInfo, which builds the channel list and sends
 * four counted requests; _loadingCount tracks how many of them are still pending before the
 * loading flag clears.
 */
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using PingBoss;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.ViewModel.Home;
using NetworkLib = Brireria.Bll.Device.NetWorkService;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        #region 命令&实体

        //有线
        /// <summary>
        /// 获取有线信息加载
        /// </summary>
        private void LoadOnLineInfo()
        {
            // Without a selected device nothing is requested and the loading and error flags keep
            // their current values.
            if (DeviceModel != null)
            {
                // Clears the previous error before the request so a stale message is not shown
                // while the new read is in flight.
                IsOnLineError = false;
                OnLineErrorMsg = "";
                IsOnLineLoading = true;
                NetworkLib.Instance.GetEthernetInfo((result) =>
                {
                    // Dispatcher.Invoke is synchronous, so the two flag assignments after it run
                    // on the task thread only once the UI-thread binding has finished.
                    Task.Factory.StartNew(() =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            NLogHelper.LogDebug("网络参数回读成功,tips:");
                            if (result != null && result.IsSuccess)
                            {
                                // Only the first Ethernet entry is bound; when the list is empty,
                                // none of the fields are touched and no error is shown, yet
                                // loading still ends.
                                EthernetConfiguration ethernetConfiguration = result.Data.EthernetList.FirstOrDefault();
                                if (ethernetConfiguration != null)
                                {
                                    NLogHelper.LogDebug("网络参数回读成功，绑定界面控件");
                                    // Every one of these five properties is reassigned just below,
                                    // so these values last only until the validated values replace
                                    // them.
                                    Ip = SubnetMask = Gateway = Dns = DnsT = "0.0.0.0"; //点分十进制
                                    // Both properties point to the same object, so the in-place
                                    // rewrites of its address fields below also change the backup
                                    // copy.
                                    EthernetConfig = EthernetConfigBack = ethernetConfiguration;
                                    // Any field that is blank or not IPv4 becomes an empty string
                                    // and is logged under the given label, so the view never binds
                                    // an unparsable address.
                                    string validIp = ValidateIPv4OrEmpty(ethernetConfiguration.IpAddress, "first.IpAddress");
                                    string validMask = ValidateIPv4OrEmpty(ethernetConfiguration.SubnetMask, "first.SubnetMask");
                                    string validGw = ValidateIPv4OrEmpty(ethernetConfiguration.DefaultGateway, "first.DefaultGateway");
                                    ethernetConfiguration.IpAddress = validIp;
                                    ethernetConfiguration.SubnetMask = validMask;
                                    ethernetConfiguration.DefaultGateway = validGw;
                                    Ip = lastIP = validIp;
                                    SubnetMask = validMask;
                                    Gateway = validGw;
                                    // The first and last DNS entries fill the two DNS boxes; with
                                    // a single entry, both boxes show the same server.
                                    Dns = ValidateIPv4OrEmpty(ethernetConfiguration.Dns.FirstOrDefault() ?? "", "first.Dns");
                                    DnsT = ValidateIPv4OrEmpty(ethernetConfiguration.Dns.LastOrDefault() ?? "", "first.DnsT");
                                    // With a list built by GetDHCPList, First is the dynamic entry
                                    // (Mvalue 0) and Last is the static one (Mvalue 1).
                                    DHCPSelect = ethernetConfiguration.DHCPEnabled ? DHCPList.First() : DHCPList.Last();
                                    // The address fields are editable only in static mode, because
                                    // dynamic mode has Mvalue 0.
                                    IsIPEnabled = DHCPSelect.Mvalue != 0;
                                }
                            }
                            else
                            {
                                IsOnLineError = true;
                                NLogHelper.LogDebug("获取有线失败");
                                // Code -1004 selects the no-response text; any other failure,
                                // including a null result, selects the response-error text.
                                if (result?.Code == -1004)
                                {
                                    OnLineErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                                }
                                else
                                {
                                    OnLineErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                                }
                            }
                        });
                        IsOnLineLoading = false;
                        // Runs after both success and failure, so the apply button is disabled
                        // even when the read failed.
                        IsOnLineBtnEnabled = false;
                    });
                });
            }
        }

        /// <summary>
        /// 校验 IPv4 格式，为空或非 IPv4 时返回空字符串
        /// </summary>
        /// <param name="value"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private static string ValidateIPv4OrEmpty(string value, string fieldName)
        {
            // Null, empty and whitespace-only input all return an empty string instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(value))
            {
                NLogHelper.LogWarn("IPv4 格式校验失败："+fieldName+ " 为空或空白");
                return "";
            }

            var v = value.Trim();
            // An IPv6 literal parses successfully but fails the family check, so only dotted IPv4
            // text survives. A value with surrounding spaces is returned trimmed.
            if (!IPAddress.TryParse(v, out var addr) ||
                addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                NLogHelper.LogWarn( "IPv4 格式校验失败："+fieldName+ " 非 IPv4，value=" + value);
                return "";
            }
            return v;
        }

        /// <summary>
        /// 设置有线信息
        /// </summary>
        public ICommand DHCPSet
        {
            get
            {
                // Each read of the property builds a new command, and its can-execute predicate is
                // always true.
                return new DelegateCommand<object>((obj) =>
                {
                    OnDHCPSet(obj);
                }, (arg) => true);
            }
        }

        public void OnDHCPSet(object obj)
        {
            //未选择DHCP才检查

            if (DHCPSelect.Mvalue != 0)
            {
                // Only static mode checks the addresses, in the order IP, mask, gateway; the first
                // invalid one shows a popup naming that field and stops the save.
                if (!ValidHelper.IsValidIPParam(Ip))
                {
                    NLogHelper.LogDebug("IP参数不合法");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Fail, string.Format(ResourceDictionaryManager.GetResource("ParameterError"), ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_IP")));
                    return;
                }
                if (!ValidHelper.IsValidIPParam(SubnetMask))
                {
                    NLogHelper.LogDebug("子网掩码参数不合法");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Fail, string.Format(ResourceDictionaryManager.GetResource("ParameterError"), ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_Mask")));
                    return;
                }
                if (!ValidHelper.IsValidIPParam(Gateway))
                {
                    NLogHelper.LogDebug("网关参数不合法");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Fail, string.Format(ResourceDictionaryManager.GetResource("ParameterError"), ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_Gateway")));
                    return;
                }
            }

            // DNS values skip the IsValidIPParam checks above; they only pass through this helper,
            // in both DHCP and static mode.
            string _dns = StringHelper.FixIPAddressEmptySegments(Dns);
            string _dnsT = StringHelper.FixIPAddressEmptySegments(DnsT);

            List<EthernetConfiguration> modify = new List<EthernetConfiguration>();
            // DHCPEnabled is true exactly when the dynamic entry (Mvalue 0) is selected. The
            // displayed IP, mask and gateway are sent in either mode.
            modify.Add(new EthernetConfiguration()
            {
                DHCPEnabled = DHCPSelect.Mvalue == 0,
                SubnetMask = SubnetMask,
                IpAddress = Ip,
                DefaultGateway = Gateway,
                Dns = [_dns, _dnsT]
            });

            // The payload always carries exactly one configuration, matching the single entry that
            // LoadOnLineInfo reads.
            var ethernetCfg = new EthernetListData(modify);
            if (DeviceModel != null)
            {
                // When this check returns true, the write waits for OK in a confirmation dialog;
                // choosing cancel only logs, and nothing is sent.
                if (IsSpecificConnection(0))
                {
                    ShowDialogWindow(DialogType.OKCancle, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
              () =>
              {
                  SetEthernetInfo(ethernetCfg);
              },
              () =>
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
                // With no selected device nothing is sent and only a log line is written; the user
                // sees no popup.
                NLogHelper.LogDebug("未选中设备，无法设置网络参数");
            }
        }

        /// <summary>
        /// 设置有线的数据
        /// </summary>
        /// <param name="ethernetCfg"></param>
        private void SetEthernetInfo(EthernetListData ethernetCfg)
        {
            // The spinner runs and the button stays locked until the callback arrives, which
            // blocks a second write while the first is in flight.
            IsOnLineBtnRotating = true;
            IsOnLineBtnEnabled = false;
            NetworkLib.Instance.SetEthernetInfo(ethernetCfg, (result) =>
            {
                // InvokeAsync queues the result handling on the UI thread without blocking the
                // thread that delivered the callback.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsOnLineBtnRotating = false;
                    bool ok = result != null && result.IsSuccess;
                    // The device is null when DeviceModel is not a TreeDeviceItemModel; the
                    // tracking call is still made with that null device.
                    var device = (DeviceModel as TreeDeviceItemModel)?.DeviceModel;
                    MonitorControlTrackingUtil.TrackDeviceAction(Brireria.Base.TrackingPoint.Models.Enums.TerminalControlOperationType.WiredConfigurationUpdate, device, ok, "", result?.OriginalMessage ?? string.Empty);
                    if (ok)
                    {
                        NLogHelper.LogDebug("设置有线成功");
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success, ResourceDictionaryManager.GetResource("Control_NetWire")
                                    + ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"));
                        // After success the sent configuration becomes the new backup and the
                        // button stays disabled, since the device now matches the form.
                        EthernetConfigBack = ethernetCfg.EthernetList.First();
                    }
                    else
                    {
                        // Re-enables the button only on failure, so the user can retry with the
                        // same values.
                        IsOnLineBtnEnabled = true;
                        NLogHelper.LogDebug("设置有线失败");
                        // As in LoadOnLineInfo, -1004 is shown as a timeout and every other
                        // failure as an error-code message.
                        if (result?.Code == -1004)
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Fail, ResourceDictionaryManager.GetResource("Control_NetWire")
                                    + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
                        }
                        else
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Fail, ResourceDictionaryManager.GetResource("Control_NetWire")
                                    + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                        }
                    }
                });
            });
        }

        /// <summary>
        /// IP改变的时候
        /// </summary>
        public ICommand IPChangedCommand
        {
            get
            {
                return new DelegateCommand<object>((obj) =>
                {
                    OnIPChanged(obj);
                }, (arg) => true);
            }
        }

        private void OnIPChanged(object obj)
        {
            // Any IP edit enables the apply button; this handler does not validate the new value.
            IsOnLineBtnEnabled = true;
            string ip = obj.ToString();
            NLogHelper.LogDebug($"新的IP地址是: {ip}");
        }

        /// <summary>
        /// 无线的经过左侧菜单时
        /// </summary>
        public ICommand MouseEnterCommand
        {
            get
            {
                return new DelegateCommand<ScrollViewer>((scrollViewer) =>
                {
                    OnMouseEnter(scrollViewer);
                }, (arg) => true);
            }
        }

        /// <summary>
        /// 无线的离开左侧菜单时
        /// </summary>
        public ICommand MouseLeaveCommand
        {
            get
            {
                return new DelegateCommand<ScrollViewer>((scrollViewer) =>
                {
                    OnMouseLeave(scrollViewer);
                }, (arg) => true);
            }
        }

        private void OnMouseEnter(ScrollViewer scrollViewer)
        {
        }

        private void OnMouseLeave(ScrollViewer scrollViewer)
        {
        }

        #endregion

        #region 初始化数据
        /// <summary>
        /// Entry order matters: LoadOnLineInfo picks First for DHCP and Last for static, and
        /// OnDHCPSet treats Mvalue 0 as DHCP.
        /// </summary>
        public ObservableCollection<MemberValue> GetDHCPList()
        {
            return new ObservableCollection<MemberValue>()
            {
                new MemberValue(){Member=ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_DHCPdynamicsIP"),Mvalue=0},
                new MemberValue(){Member=ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_DHCPstaticIP"),Mvalue=1}
            };
        }
        #endregion 
        //AP

        #region AP变量
        public bool PWDVisable
    {
            get { return _pwdVisable; }
            set { SetProperty(ref _pwdVisable, value); }
        }

        #endregion

        #region AP属性

        public string Name
        {
            get { return _name; }
            set
            {
                // The limit is counted in UTF-8 bytes after trimming, so 11 three-byte CJK
                // characters (33 bytes) are rejected while 32 ASCII letters pass. A rejected value
                // is dropped silently and the old name stays.
                if (Encoding.UTF8.GetBytes(value.Trim()).Length > 32)
                {
                    return;
                }
                SetProperty(ref _name, value);
            }
        }

        public string NameBack
        {
            get { return _nameBack; }
            set { SetProperty(ref _nameBack, value); }
        }

        public string PassWord
        {
            get { return _passWord; }
            set
            {
                // Any character outside printable ASCII (space through tilde) causes the whole
                // assignment to be ignored, leaving the previous password in place.
                if (RegexHelper.IsTryMatch(value, "[^\\u0020-\\u007E]", RegexOptions.None))
                {
                    return;
                }
                SetProperty(ref _passWord, value);
            }
        }

        public string PassWordBack
        {
            get { return _passWordBack; }
            set { SetProperty(ref _passWordBack, value); }
        }

        /// <summary>
        /// AP 变化的
        /// </summary>
        public bool IsAPOpen
        {
            get { return _isAPOpen; }
            set { SetProperty(ref _isAPOpen, value); }
        }
        /// <summary>
        /// AP 变化的
        /// </summary>
        public bool IsAPOpenBack
        {
            get { return _isAPOpenBack; }
            set { SetProperty(ref _isAPOpenBack, value); }
        }

        public bool IsApWallOpen
        {
            get { return _isApWallOpen; }
            set { SetProperty(ref _isApWallOpen, value); }
        }


        public bool IsApWallOpenBack
        {
            get { return _isApWallOpenBack; }
            set { SetProperty(ref _isApWallOpenBack, value); }
        }

        public ObservableCollection<MemberValue> ChannelList
        {
            get { return _channelList; }
            set
            {
                // Setting a new list resets both the selection and its backup to the first entry,
                // which onLoadAPInfo fills with the automatic channel.
                if (SetProperty(ref _channelList, value))
                {
                    Channel = ChannelBack = _channelList.First();
                }
            }
        }
        public MemberValue Channel
        {
            get { return _channel; }
            set
            {
                // Records the Mvalue of the last non-null selection; assigning null leaves the
                // recorded value unchanged.
                if (value != null && value.Mvalue != _channelMValueRecord)
                {
                    _channelMValueRecord = value.Mvalue;
                }
                SetProperty(ref _channel, value);
            }
        }
        public MemberValue ChannelBack
        {
            get { return _channelBack; }
            set
            {
                SetProperty(ref _channelBack, value);
            }
        }

        /// <summary>
        /// 是否显示信道选项
        /// </summary>
        public bool IsChannelDisplay
        {
            get { return _isChannelDisplay; }
            set
            {
                SetProperty(ref _isChannelDisplay, value);
            }
        }

        /// <summary>
        /// 是否显示AP功率选项
        /// </summary>
        public bool IsApPowerDisplay
    {
            get { return _IsApPowerDisplay; }
            set
            {
                SetProperty(ref _IsApPowerDisplay, value);
            }
        }

        public ObservableCollection<MemberValue> ApPowerModeList
        {
            get { return _apPowerModeList; }
            set { SetProperty(ref _apPowerModeList, value); }
        }
        public MemberValue ApPowerMode
        {
            get { return _apPowerMode; }
            set { SetProperty(ref _apPowerMode, value); }
        }
        public MemberValue ApPowerModeBack
        {
            get { return _apPowerModeBack; }
            set { SetProperty(ref _apPowerModeBack, value); }
        }

        public bool IsAPBtnEnabled
        {
            get { return _isAPBtnEnabled; }
            set { SetProperty(ref _isAPBtnEnabled, value); }
        }


        public bool IsAPBtnRotating
        {
            get { return _isAPBtnRotating; }
            set { SetProperty(ref _isAPBtnRotating, value); }
        }
        public bool IsAPLoading
        {
            get { return _isAPLoading; }
            set { SetProperty(ref _isAPLoading, value); }
        }

        /// <summary>
        /// ap信息是否获取失败
        /// </summary>
        public bool IsAPError
        {
            get { return _isAPError; }
            set { SetProperty(ref _isAPError, value); }
        }
        public string APErrorMsg
        {
            get { return _APErrorMsg; }
            set { SetProperty(ref _APErrorMsg, value); }
        }

        #endregion

        #region AP数据更新
        /// <summary>
        /// Builds the channel list first, then sends four AP requests, each counted in
        /// _loadingCount; the password is hidden again on every load.
        /// </summary>
        public void onLoadAPInfo()
        {
            PWDVisable = false;
          
            if (DeviceModel != null)
            {
                IsAPLoading = true;

                // The counter is reset here, so each load begins counting from zero regardless of
                // earlier loads.
                _loadingCount = 0;

                // The device's channel list is requested only when its SFConfig reports support
                // for it; otherwise the default list from GetChannelList is used.
                if ((DeviceModel as TreeDeviceItemModel).DeviceModel.SFConfig != null && (DeviceModel as TreeDeviceItemModel).DeviceModel.SFConfig.ConfigInfo.Network.IsSupportChannelList)
                {
                    NetworkLib.Instance.GetChannelList((result) =>
                    {
                        if (result != null && result.IsSuccess && result.Data != null)
                        {
         
                            NLogHelper.LogDebug("获取信道列表成功");
                            var newChannelList = new ObservableCollection<MemberValue>();
                            // The automatic entry comes first and carries the device's auto
                            // channel number. Reported channels equal to it are skipped, so auto 6
                            // with results 1, 6, 11 gives auto(6), 1, 11.
                            newChannelList.Add(new MemberValue { Member = ResourceDictionaryManager.GetResource("ScreenCtl_APauto"), Svalue = result.Data.AutoChannel.ToString(), Mvalue = result.Data.AutoChannel });
                            if (result.Data.Result != null)
                            {
                                foreach (var item in result.Data.Result)
                                {
                                    if (item.ApChannel != result.Data.AutoChannel)
                                    {
                                        newChannelList.Add(new MemberValue
                                        {
                                            Member = item.ApChannel.ToString(),
                                            Svalue = item.ApChannel.ToString(),
                                            Mvalue = item.ApChannel
                                        });
                                    }
                                }
                            }
                            // Assigning ChannelList resets the selection to the automatic entry,
                            // so when the old channel still exists it is selected again
                            // afterwards.
                            if (Channel != null)
                            {
                                var oldSelect = newChannelList.FirstOrDefault(x => x.Mvalue == this.Channel?.Mvalue);
                                if (oldSelect != null)
                                {
                                    ChannelList = newChannelList;

                                    var newSelect = ChannelList?.FirstOrDefault(x => x.Mvalue == oldSelect.Mvalue);
                                    ChannelBack = newSelect;
                                    Channel = newSelect;
                                }
                                else
                                {
                                    ChannelList = newChannelList;
                                }
                            }
                            else
                            {
                                ChannelList = newChannelList;
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug("获取信道列表失败或配置为空，使用默认信道列表");
                            // A failed request, a null result or missing data all fall back to the
                            // default list. The channel-list request is not counted in
                            // _loadingCount.
                            ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
                        }
                    });
                }
                else
                {
                    ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
                }

                // Visibility is taken from NetworkLib.Instance.DeviceModel, not from this view
                // model's DeviceModel, and defaults to hidden when its configuration is missing.
                IsApPowerDisplay = NetworkLib.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.ApPower ?? false;


                // The counter is incremented before each request is sent; OnGetApPowerInfoResult
                // below decrements it once per response.
                IncrementLoadingCount();
                NetworkLib.Instance.GetWifiApAccount(OnGetApInfoResult);

                IncrementLoadingCount();
                NetworkLib.Instance.GetApStatu(OnGetApStatuResult);

                IncrementLoadingCount();
                NetworkLib.Instance.GetApWallStatu(OnGetApWallStatuResult);

                // AP功率设置
                IncrementLoadingCount();
                NetworkLib.Instance.GetApPowerInfo(OnGetApPowerInfoResult);

                // The button starts disabled because nothing has been edited since the load.
                IsAPBtnEnabled = false;
            }
        }

        private void IncrementLoadingCount()
        {
            _loadingCount++;
        }

        /// <summary>
        /// 用于有线和无线
        /// </summary>
        private void DecrementLoadingCount()
        {
            // Reaching zero or going below it ends loading and disables the AP button, so extra
            // decrements cannot leave the flag stuck on.
            _loadingCount--;
            if (_loadingCount <= 0)
            {
                IsAPLoading = false;
                IsAPBtnEnabled = false;
            }
        }

        private void OnGetApPowerInfoResult(ResultData<ApPowerInfo> info)
        {
            if (info != null && info.Data != null)
            {
                // Selects the list entry whose Mvalue equals the reported value and sets it as
                // both the current and backup mode; if no entry matches, both become null.
                ApPowerModeBack = ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == info.Data.value);
                NLogHelper.LogDebug("获取AP功率信息成功");
            }
            else
            {
                // On a missing result or missing data, the entry with Mvalue 0 is used as the
                // default mode.
                ApPowerModeBack = ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == 0);
                NLogHelper.LogDebug("获取AP功率信息失败");
            }
            // Decrements on both paths, so a failed power read still counts toward finishing the
            // load.
            DecrementLoadingCount();
        }
        #endregion AP数据更新

    }
}
