/*
 * Drives a device's external-peripheral settings page, which has four tabs: multifunction-card
 * relays and sensors, the on-board sensor board, RF (Lora) synchronisation, and configuration
 * files reached over FTP. OnUpdateDeviceModel (and LanguageChanged) store the device in aok and
 * then run LoadMFNInfo, LoadSensorInfo and LoadRFInfo one after another, followed by
 * LoadConfigFiles and InitSelectIndex. Each tab first checks aok's SFConfig capability set, so a
 * tab whose capability is off never reaches the device. Device services answer through callbacks,
 * and each callback is turned into an awaitable Task with a TaskCompletionSource. Live values
 * arrive over WebSocket topics registered under one shared tag, and those topics are unregistered
 * on unload or when the selected tree device changes. OnApply picks the tab to write from
 * selectedName, which is taken from the Tag of the selected TabItem.
 */
using Config;
using Microsoft.Practices.Composite;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.Control.ExternalDevice.Model;
using Brireria.Core.Device.Control.Power.Model;
using Brireria.Core.Device.Control.TimeManager.Model;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Peripheral;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.ViewModel.Home;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Drawing.Color;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Brireria.UI.Common.Converters;

namespace Brireria.UI.MonitorControl.ViewModel.ExternalDevice
{
    /// <summary>
    /// One view model backs all four tabs. Each tab has its own LoadType, its own reading and
    /// status flags and its own apply spinner, but every tab reads the same device field aok.
    /// Because of that, whenever the device changes, each load method has to be run again.
    /// </summary>
    public class ExternalDeviceVM : AbsSettingControlViewModel
    {

        # region 多功能卡

        /// <summary>
        /// These four names are compared with selectedName in OnApply. They must therefore equal
        /// the Tag values of the tab items in the view. MultiFunctionCard uses nameof, so its value
        /// is the identifier text itself.
        /// </summary>
        const string MultiFunctionCard = nameof(MultiFunctionCard);
        const string Sensor = "Sensor";
        const string RF = "RF";
        const string ConfigFiles = "ConfigFiles";
        /// <summary>
        /// This field is written only by TabControlChanged. It stays null until the user first
        /// changes tab, and in that case OnApply takes its default arm and returns true without
        /// writing anything.
        /// </summary>
        string selectedName;
        private int _selectedTabIndex;
        /// <summary>
        /// The tab index is driven both by the view and by InitSelectIndex, which chooses the first
        /// supported tab after each load.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // OnAttached forces the RF tab and then raises this flag. As a result, the next
                // assignment, such as the one InitSelectIndex makes after loading, is dropped once
                // and the flag is cleared, so the page stays on the RF tab.
                if (_isTimeSyncSkip)
                {
                    _isTimeSyncSkip = false;
                    return;
                }
                SetProperty(ref _selectedTabIndex, value);
            }
        }

        // RF连接指示
        private bool _isRfExpandedRecord = false;

        // 是否Skip时间同步自动结果，避免时序问题
        private bool _isTimeSyncSkip = false;

        // 多功能卡状态
        public enum MfnState
        {
            None = 0,
            Success = 1,
            Error = 2
        }
        /// <summary>
        /// 配置文件WebSocket订阅标识，用于隔离取消订阅
        /// </summary>
        const string Websocket_Tag_ExternalDevice = nameof(ExternalDevice);

        /// <summary>
        /// 继电器标签存储键
        /// </summary>
        const string ConfigKey_RelayLabel = "RelayLabel";

        /// <summary>
        /// 继电器标签
        /// </summary>
        public ObservableCollection<ComboBoxMenuItem> RelayLabelItems { get; set; } = new ObservableCollection<ComboBoxMenuItem>();

        /// <summary>
        /// 多功能卡电源能力集
        /// </summary>
        public PowerManager PowerConfig = new PowerManager();

        /// <summary>
        /// 继电器及校正传感性支持标志
        /// </summary>
        private bool _isMFNExsit;
        private bool _isTabControlShow;
        /// <summary>
        /// Each LoadType field drives the loading, loaded or error overlay of one area: the whole
        /// page, or one of the four tabs. The load methods set them before and after their device
        /// round trips.
        /// </summary>
        Brireria.UI.Common.View.LoadType _mainLoadType;
        Brireria.UI.Common.View.LoadType _multiFunctionCardloadType;
        Brireria.UI.Common.View.LoadType _sensorLoadType;
        Brireria.UI.Common.View.LoadType _rfLoadType;
        Brireria.UI.Common.View.LoadType _configFilesLoadType;
        private ICommand? tabSelectionChangedCommand;
        private string _rfExpandedString;
        /// <summary>
        /// This field keeps the Mvalue of the last non-null SelectedReceiveType, and -1 means
        /// nothing has been chosen yet. LanguageChanged uses it to select the same receive type
        /// again after it rebuilds the localized list.
        /// </summary>
        private int _mValueRecord = -1;

        public bool IsShowTabControl
        {
            get => _isTabControlShow;
            set
            {
                SetProperty(ref _isTabControlShow, value);
            }
        }

        public Brireria.UI.Common.View.LoadType MainLoadType
        {
            get => _mainLoadType;
            set
            {
                SetProperty(ref _mainLoadType, value);
            }
        }

        /// <summary>
        /// 多功能卡加载状态
        /// </summary>
        public Brireria.UI.Common.View.LoadType MultiFunctionCardLoadType
        {
            get => _multiFunctionCardloadType;
            set
            {
                SetProperty(ref _multiFunctionCardloadType, value);
            }
        }

        /// <summary>
        /// 多功能卡重新回读命令
        /// </summary>
        public ICommand MultiFunctionCardReadBackCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(async res =>
        {
            // LoadMFNInfo also returns false when the card is not supported, so in that case this
            // command ends with the Error state rather than Loaded.
            MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Loading;
            bool isLoaded = await LoadMFNInfo();
            MultiFunctionCardLoadType = isLoaded ? Brireria.UI.Common.View.LoadType.Loaded : Brireria.UI.Common.View.LoadType.Error;
        }, arg => true);

        /// <summary>
        /// 传感器加载状态
        /// </summary>
        public Brireria.UI.Common.View.LoadType SensorLoadType
        {
            get => _sensorLoadType;
            set
            {
                SetProperty(ref _sensorLoadType, value);
            }
        }

        /// <summary>
        /// 传感器重新回读命令
        /// </summary>
        public ICommand SensorReadBackCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(async res =>
        {
            // This follows the same pattern as the card read-back. LoadSensorInfo returns false
            // both when the device does not support sensors and when the read fails.
            SensorLoadType = Brireria.UI.Common.View.LoadType.Loading;
            bool isLoaded = await LoadSensorInfo();
            SensorLoadType = isLoaded ? Brireria.UI.Common.View.LoadType.Loaded : Brireria.UI.Common.View.LoadType.Error;
        }, arg => true);

        /// <summary>
        /// 射频加载状态
        /// </summary>
        public Brireria.UI.Common.View.LoadType RfLoadType
        {
            get => _rfLoadType;
            set
            {
                SetProperty(ref _rfLoadType, value);
            }
        }

        /// <summary>
        /// 射频重新回读命令
        /// </summary>
        public ICommand RfReadBackCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(async res =>
        {
            // LoadRFInfo returns only the result of reading the RF settings, so this command shows
            // Error when no module is reported or the read fails.
            RfLoadType = Brireria.UI.Common.View.LoadType.Loading;
            bool isLoaded = await LoadRFInfo();
            RfLoadType = isLoaded ? Brireria.UI.Common.View.LoadType.Loaded : Brireria.UI.Common.View.LoadType.Error;
        }, arg => true);

        /// <summary>
        /// 配置文件加载状态
        /// </summary>
        public Brireria.UI.Common.View.LoadType ConfigFilesLoadType
        {
            get => _configFilesLoadType;
            set
            {
                SetProperty(ref _configFilesLoadType, value);
            }
        }

        /// <summary>
        /// 配置文件重新回读命令
        /// </summary>
        public ICommand ConfigFilesReadBackCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(res => { }, arg => true);

        /// <summary>
        /// 标签页切换命令
        /// </summary>
        public ICommand TabSelectionChangedCommand
        {
            get
            {
                // The command is created once, the first time it is read, and cached in the
                // backing field.
                if (tabSelectionChangedCommand == null)
                {
                    tabSelectionChangedCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(TabControlChanged);
                }
                return tabSelectionChangedCommand;
            }
        }

        /// <summary>
        /// The parameter has to be the TabControl itself. The Tag text of its selected TabItem
        /// becomes the key that OnApply matches against the four name constants.
        /// </summary>
        private void TabControlChanged(object parameter)
        {
            if (parameter is System.Windows.Controls.TabControl tabControl)
            {
                var tabItem = tabControl.SelectedItem as System.Windows.Controls.TabItem;
                selectedName = tabItem?.Tag.ToString();
            }
        }

        /// <summary>
        /// The view model watches its own PropertyChanged so that RF radio and checkbox changes
        /// flow into RFManageInfo. _cts is created here so that SubscribeRFSyncTime can always
        /// cancel a previous one. The handler is removed before it is added, so this instance holds
        /// at most one subscription to the static language event.
        /// </summary>
        public ExternalDeviceVM()
        {
            PropertyChanged += OnPropertyChanged;
            _cts = new CancellationTokenSource();
            ApplyMFNModuleEmptyDisplayText();
            LoadSensorType();
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            CommonAppConfig.AppLanguageChanged += LanguageChanged;
        }

        /// <summary>
        /// The finalizer detaches from the static language event and cancels any pending RF signal
        /// timeout.
        /// </summary>
        ~ExternalDeviceVM()
        {
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            _cts.Cancel();
            _cts.Dispose();
        }

        /// <summary>
        /// 语言切换后刷新文本并重新回读
        /// </summary>
        private async void LanguageChanged(object sender, LanguageType e)
        {
            // This rebuilds every text that depends on the language and then reloads all four tabs
            // in the same order as OnUpdateDeviceModel. It does not toggle MainLoadType or
            // IsShowTabControl. Because it is an async void event handler, callers cannot await
            // it.
            RfExpandedString = _isRfExpandedRecord ? ResourceDictionaryManager.GetResource("External_RFConnect_Connected") : ResourceDictionaryManager.GetResource("External_RFConnect_DisConnected");
            // A new ReceiveTypeList instance replaces the old one so that bound combo boxes pick
            // up the new texts. Each text falls back to the given English default when the
            // resource is missing.
            ReceiveTypeList = new ObservableCollection<MemberValue>()
            {
                new MemberValue() { Member = ResourceDictionaryManager.GetResourceObj<string>("External_ReceiveTypeSingle", "Single") ?? string.Empty, Mvalue = 0 },
                new MemberValue() { Member = ResourceDictionaryManager.GetResourceObj<string>("External_ReceiveTypeMulti", "Multi") ?? string.Empty, Mvalue = 1 }
            };
            // The selection is matched by Mvalue, not by text. For example, a recorded value of 1
            // selects the Multi entry again, while -1 (nothing recorded yet) falls back to the
            // first entry. Setting the selection also sets CanRFApply to true.
            SelectedReceiveType = ReceiveTypeList.FirstOrDefault(x => x.Mvalue == _mValueRecord) ?? ReceiveTypeList[0];
            // The sensor type items are rebuilt before the card reload, so that ParseMFNSensorData
            // matches new SensorVMs against the freshly localized items.
            LoadSensorType();
            await LoadMFNInfo();
            await LoadSensorInfo();
            await LoadRFInfo();
            LoadConfigFiles();
            InitSelectIndex();
        }

        /// <summary>
        /// RF连接状态文本
        /// </summary>
        public string RfExpandedString
        {
            get => _rfExpandedString;
            set
            {
                SetProperty(ref _rfExpandedString, value);
            }
        }

        /// <summary>
        /// RF相关界面属性变化同步到射频配置
        /// </summary>
        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // UI flags are copied into the RFManageInfo that SetLoraInfo sends. A change to either
            // radio flag, whether it becomes true or false, writes that flag's mode. The stored
            // Mode can therefore lag behind the radios, so SetLoraInfo recomputes Mode from
            // IsMainDevChecked before sending.
            switch (e.PropertyName)
            {
                case nameof(SelectedReceiveType):
                    break;
                case nameof(IsAutoChecked):
                    // RFManageInfo_PropertyChanged copies Enable back into IsAutoChecked, which
                    // keeps the auto flag paired with the model in both directions.
                    RFManageInfo.Enable = IsAutoChecked;
                    break;
                case nameof(IsMainDevChecked):
                    RFManageInfo.Mode = RFModel.Master;
                    break;
                case nameof(IsFollowDevChecked):
                    RFManageInfo.Mode = RFModel.Slave;
                    break;
                case nameof(GroupId):
                    // Only values that passed the letters-and-digits filter in the GroupId setter
                    // reach this line.
                    RFManageInfo.GroupID = GroupId;
                    break;
            }
        }

        /// <summary>
        /// This property is set from IsMFNSupport on every card load, and InitSelectIndex uses it
        /// to decide whether tab 0 is selected.
        /// </summary>
        public bool IsMFNExsit
        {
            get => _isMFNExsit;
            set
            {
                SetProperty(ref _isMFNExsit, value);
            }
        }

        #region 继电器标签命令

        /// <summary>
        /// 继电器标签增加按钮命令
        /// </summary>
        public ICommand AddCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnAddRelayLabelItem, arg => true);

        /// <summary>
        /// 继电器标签编辑按钮命令
        /// </summary>
        public ICommand EditCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnEditRelayLabelItem, arg => true);

        /// <summary>
        /// 继电器标签删除按钮命令
        /// </summary>
        public ICommand DeleteCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnDeleteRelayLabelItem, arg => true);

        /// <summary>
        /// 多功能卡空数据提示语
        /// </summary>
        private string _mfnModuleEmptyDisplayText = string.Empty;

        public string MFNModuleEmptyDisplayText
        {
            get => _mfnModuleEmptyDisplayText;
            set => SetProperty(ref _mfnModuleEmptyDisplayText, value);
        }

        /// <summary>
        /// 为 true 时空数据提示版本过低，否则提示未发现
        /// </summary>
        private bool _mfnEmptyUsesVersionLowHint;

        /// <summary>
        /// Picks which empty-state text the card tab shows. GetMFNDataSync sets
        /// _mfnEmptyUsesVersionLowHint and then calls this method on every failure path. The
        /// constructor calls it once so the text is never blank.
        /// </summary>
        private void ApplyMFNModuleEmptyDisplayText()
        {
            if (_mfnEmptyUsesVersionLowHint)
            {
                MFNModuleEmptyDisplayText = ResourceDictionaryManager.GetResource("Control_MFN_EmptyDataVersionLow");
            }
            else
            {
                MFNModuleEmptyDisplayText = ResourceDictionaryManager.GetResource("Control_MFN_UnFound");
            }
        }

        #endregion

        /// <summary>
        /// MFNLists holds at most two cards, sorted by port and then by connect index.
        /// GetFunPowerLable rebuilds it, and the sensor parse, sensor update and write paths all
        /// find a card in it by (ConnectIndex, PortIndex).
        /// </summary>
        public ObservableCollection<MFNModel> MFNLists { get; set; } = new ObservableCollection<MFNModel>();
        private bool _isMFNeading;
        private bool _mfnModuleStatus;
        private SensorList _mfnSensorModel;
        private bool _isMFNApplyBtnLoadingShow = false;
        private int _delayTime;
        private bool _multiFunctionCardDelayEnabled;
        private bool _multiFunctionCardSensor;
        private bool _multiFunctionCardOperation;

        /// <summary>
        /// 多功能卡 正在回读
        /// </summary>
        public bool IsMFNReading
        {
            get => _isMFNeading;
            set
            {
                SetProperty(ref _isMFNeading, value);
            }
        }

        /// <summary>
        /// 多功能卡 是否回读成功
        /// </summary>
        public bool MFNModuleStatus
        {
            get => _mfnModuleStatus;
            set
            {
                SetProperty(ref _mfnModuleStatus, value);
            }
        }

        /// <summary>
        /// 多功能卡 校正传感器UI集合
        /// </summary>
        public SensorList MFNSensorModel
        {
            get => _mfnSensorModel;
            set
            {
                SetProperty(ref _mfnSensorModel, value);
            }
        }

        /// <summary>
        /// 多功能卡 应用按钮加载UI
        /// </summary>
        public bool IsMFNApplyBtnLoadingShow
        {
            get => _isMFNApplyBtnLoadingShow;
            set
            {
                SetProperty(ref _isMFNApplyBtnLoadingShow, value);
            }
        }

        /// <summary>
        /// 创建多功能卡时延时值, 设置1-255，单位：一秒， 设备掉电后延时设置为0
        /// </summary>
        public int DelayTime
        {
            get => _delayTime;
            set
            {
                SetProperty(ref _delayTime, value);
            }
        }

        /// <summary>
        /// 多功能卡时延使能, 只有连接多功能卡才能开启时延设置功能
        /// </summary>
        public bool MultiFunctionCardDelayEnabled
        {
            get => _multiFunctionCardDelayEnabled;
            set
            {
                SetProperty(ref _multiFunctionCardDelayEnabled, value);
            }
        }

        /// <summary>
        /// 校正传感器显隐开关
        /// </summary>
        public bool MultiFunctionCardSensor
        {
            get => _multiFunctionCardSensor;
            set
            {
                SetProperty(ref _multiFunctionCardSensor, value);
            }
        }

        /// <summary>
        /// 继电器按钮组操作显隐开关
        /// </summary>
        public bool MultiFunctionCardOperation
        {
            get => _multiFunctionCardOperation;
            set
            {
                SetProperty(ref _multiFunctionCardOperation, value);
            }
        }

        /// <summary>
        /// 应用按钮命令
        /// </summary>
        public ICommand MFNApplyCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnMFNApplyCommand, arg => true);
        
        /// <summary>
        /// 应用按钮事件
        /// </summary>
        /// <param name="obj"></param>
        private void OnMFNApplyCommand(object obj)
        {
            // The spinner is shown before the write starts. SetMFNDataSync is not awaited here,
            // and it clears the spinner itself on every path.
            IsMFNApplyBtnLoadingShow = true;
            SetMFNDataSync();
        }

        /// <summary>
        /// 读取（多功能卡）命令
        /// </summary>
        public ICommand MFNSearchCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnMFNSearchCommand, arg => true);

        /// <summary>
        /// 读取（多功能卡）参数事件
        /// </summary>
        /// <param name="obj"></param>
        private void OnMFNSearchCommand(object obj)
        {
            // The read is started without being awaited. LoadMFNData updates
            // MultiFunctionCardLoadType as the read progresses.
            LoadMFNInfo();
        }

        /// <summary>
        /// 开操作命令
        /// </summary>
        public ICommand OpenCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnOpenCommand);

        // 开操作事件
        public void OnOpenCommand(object obj)
        {
            // Open sends status 0 and Close sends 1 to SetFunPowerInfo. The parameter must be the
            // MFNRelayVM of the relay that was clicked. Any other object is ignored.
            MFNRelayVM mFNRelayVM = obj as MFNRelayVM;
            if (mFNRelayVM == null)
            {
                return;
            }
            SetFunPowerInfo(mFNRelayVM, 0);
        }

        /// <summary>
        /// 关操作命令
        /// </summary>
        public ICommand CloseCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnCloseCommand);

        // 关操作事件
        public void OnCloseCommand(object obj)
        {
            // This mirrors OnOpenCommand but sends status 1. The same handler is also given to
            // every relay's own CloseCommand in GetFunPowerLable.
            MFNRelayVM mFNRelayVM = obj as MFNRelayVM;
            if (mFNRelayVM == null)
            {
                return;
            }
            SetFunPowerInfo(mFNRelayVM, 1);
        }

        /// <summary>
        /// The card tab is shown when the capability set reports FunctionPowerManager or
        /// FunctionPower. With no device or no capability set, the tab is hidden.
        /// IsSupportPeripheral checks FunctionPowerConfig instead when it decides whether the whole
        /// page applies.
        /// </summary>
        private bool IsMFNSupport()
        {
            // 关联属性 启用控制卡 开关的值。
            if (aok?.SFConfig is { } sFConfig) 
            {
                var powerConfig = sFConfig.ConfigInfo.PowerManager;
                return powerConfig.FunctionPowerManager || powerConfig.FunctionPower;
            }
            return false;
        }

        // 读取多功能卡信息
        private async Task<bool> LoadMFNInfo()
        {
            // The support check comes first, because an unsupported card must not trigger any
            // device call.
            IsMFNExsit = IsMFNSupport();
            if (!IsMFNExsit)
            {
                return false;
            }
            // The power capability set is fetched again on every load and replaces PowerConfig.
            // The three visibility switches below are taken from it, and all three become false
            // when it is null.
            PowerConfig = PowerService.Instance.GetPowerConfig();
            MultiFunctionCardDelayEnabled = PowerConfig?.FunctionDelayTime ?? false;
            MultiFunctionCardSensor = PowerConfig?.FunctionSensorConfig ?? false;
            MultiFunctionCardOperation = PowerConfig?.FunctionIndexControl ?? false;
            return await LoadMFNData();
        }

        /// <summary>
        /// The Loading state is set before the staged read, so that the retry command and the
        /// initial load show the same overlay.
        /// </summary>
        private async Task<bool> LoadMFNData()
        {
            MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Loading;
            return await GetMFNDataSync();
        }

        /// <summary>
        /// Reads the card in three stages and stops at the first failure. The stages are: relay
        /// status (counted only when FunctionPower is on), delay time (when FunctionDelayTime is
        /// on), and card sensors (when the sensor switch is on). The sensor stage relies on the
        /// MFNLists built by the relay stage, because sensors are attached to cards by index. Each
        /// exit sets the load state, the empty-text choice and MFNModuleStatus together.
        /// </summary>
        private async Task<bool> GetMFNDataSync()
        {
            // When no capability set was returned, the tab shows Loaded with the not-found text
            // rather than Error.
            if (PowerConfig == null)
            {
                NLogHelper.LogError("多功能卡电源能力集为空");
                MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Loaded;
                _mfnEmptyUsesVersionLowHint = false;
                ApplyMFNModuleEmptyDisplayText();
                MFNModuleStatus = false;
                return false;
            }

            // 读取多功能卡最新状态
            var powerState = await GetFunPowerInfo();
            // The relay status is always read, but its result only decides the outcome when
            // FunctionPower is on.
            if (PowerConfig.FunctionPower && powerState != MfnState.Success)
            {
                NLogHelper.LogError("GetFunPowerInfo Failed！");
                // Zero cards is treated differently from a failed read. An empty answer shows
                // Loaded, with the version-low text only when FunctionPowerManager is off. For
                // example, a device that lacks relay management and reports no cards shows the
                // version-low hint. A failed read shows Error with the not-found text.
                if (powerState == MfnState.None)
                {
                    // 无数据时，不支持继电器管理则提示版本过低
                    MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Loaded;
                    _mfnEmptyUsesVersionLowHint = !PowerConfig.FunctionPowerManager;
                }
                else
                {
                    MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Error;
                    _mfnEmptyUsesVersionLowHint = false;
                }
                ApplyMFNModuleEmptyDisplayText();
                MFNModuleStatus = false;
                return false;
            }

            // 读取时延最新状态
            if (PowerConfig.FunctionDelayTime && !await GetFunDelayTime())
            {
                NLogHelper.LogError("GetFunDelayTime Failed！");
                MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Error;
                _mfnEmptyUsesVersionLowHint = false;
                ApplyMFNModuleEmptyDisplayText();
                MFNModuleStatus = false;
                return false;
            }

            // 读取多功能卡传感器信息
            if (MultiFunctionCardSensor && !await GetMFNSensorInfo())
            {
                NLogHelper.LogError("GetMFNSensorInfo Failed！");
                MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Error;
                _mfnEmptyUsesVersionLowHint = false;
                ApplyMFNModuleEmptyDisplayText();
                MFNModuleStatus = false;
                return false;
            }

            NLogHelper.LogDebug("GetMFNSensorInfo Success");
            MultiFunctionCardLoadType = Brireria.UI.Common.View.LoadType.Loaded;
            _mfnEmptyUsesVersionLowHint = false;
            MFNModuleStatus = true;
            return true;
        }

        /// <summary>
        /// Turns the device's relay-status callback into one of three results: None when the device
        /// answers with an empty card list, Error when the answer is missing or unsuccessful, and
        /// Success once labels and card models have been built. The Success result is set only
        /// after that UI-thread work has finished, so code awaiting this method sees MFNLists
        /// already filled.
        /// </summary>
        private Task<MfnState> GetFunPowerInfo()
        {
            var taskCompletionSource = new TaskCompletionSource<MfnState>();

            PowerService.Instance.GetFunpowerInfo((result) =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    if (result.Data.FunStatusInfos.Count == 0)
                    {
                        NLogHelper.LogError("回读多功能卡数据失败！Count == 0");
                        taskCompletionSource.SetResult(MfnState.None);
                    }
                    else
                    {
                        NLogHelper.LogDebug("回读多功能卡数据成功！");

                        // 需要UI线程的更改
                        var funPowerInfo = result.Data;
                        // Labels and card models go into bound ObservableCollections, so they are
                        // built on the WPF dispatcher. Labels are loaded first because
                        // GetFunPowerLable looks up each relay's label in RelayLabelItems.
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // 从设备读取继电器标签数据
                            await LoadRelayLabelAsync(funPowerInfo);
                            
                            // 根据funPowerInfo返回数据建立多功能卡UI
                            GetFunPowerLable(funPowerInfo.FunStatusInfos);

                            taskCompletionSource.SetResult(MfnState.Success);
                        });
                    }
                }
                else
                {
                    NLogHelper.LogError("回读多功能卡失败");
                    taskCompletionSource.SetResult(MfnState.Error);
                }
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 根据设备回复的实际数据，更新UI集合内容
        /// </summary>
        /// <param name="funStatusInfos"></param>
        private void GetFunPowerLable(List<FunPowerDataForRead> funStatusInfos)
        {
            // Builds the card list in a local collection and then copies it into MFNLists. For
            // each card there is one MFNRelayVM per power entry, with its label taken from
            // RelayLabelItems.
            ObservableCollection<MFNModel> collection = new ObservableCollection<MFNModel>();
            foreach (var funStatusInfo in funStatusInfos)
            {
                MFNModel mFNModel = new MFNModel();

                mFNModel.PortIndex = funStatusInfo.PortIndex;
                mFNModel.ConnectIndex = funStatusInfo.ConnectIndex;
                // The display name is the localized prefix followed by a fixed 1, then the port
                // and connect indexes, each plus one. For example, PortIndex 0 and ConnectIndex 2
                // give the prefix followed by 1-1-3.
                mFNModel.Name = $"{ResourceDictionaryManager.GetResource("Control_MFN_Name")}{1}-{mFNModel.PortIndex + 1}-{mFNModel.ConnectIndex + 1}";

                foreach (var one in funStatusInfo.PowesrInfo)
                {
                    MFNRelayVM mFNRelayVM = new MFNRelayVM() { OnePower = one };

                    // 标签 通过 内容 == 选项内容 查选
                    if (one.Type == string.Empty)
                    {
                        // An empty Type on the device means the relay is ungrouped, so the first
                        // default label is selected by its localized name. If no item carries that
                        // name, or a non-empty Type has no matching label, SelectedMenuItem stays
                        // null.
                        mFNRelayVM.SelectedMenuItem = RelayLabelItems
                                .FirstOrDefault(x => x.Name == ResourceDictionaryManager.GetResource("Control_MFN_Grid_DefaultLabel_UnGroup"));
                    }
                    else
                    {
                        mFNRelayVM.SelectedMenuItem = RelayLabelItems
                                .FirstOrDefault(x => x.Name == one.Type);
                    }


                    mFNRelayVM.PortIndex = funStatusInfo.PortIndex;
                    mFNRelayVM.ConnectIndex = funStatusInfo.ConnectIndex;
                    // Every relay gets its own commands, wired to the same open and close handlers
                    // as the page-level OpenCommand and CloseCommand.
                    mFNRelayVM.OpenCommand = new RelayCommand(OnOpenCommand);
                    mFNRelayVM.CloseCommand = new RelayCommand(OnCloseCommand);

                    // 将MFNRelayVM添加到UI绑定的列表
                    mFNModel.RelayVMs.Add(mFNRelayVM);
                }

                // 将MFNModel添加到UI绑定的列表
                collection.Add(mFNModel);
                // Only the first two cards in the device's order are kept. Any further entries in
                // funStatusInfos are not shown.
                if (collection.Count >= 2)
                {
                    break;
                }
            }
            // Sorting happens after the cap is applied. For example, cards read as (port 1,
            // connect 0) and then (port 0, connect 1) are shown with port 0 first.
            var sortedList = collection
                         .OrderBy(x => x.PortIndex)
                         .ThenBy(x => x.ConnectIndex)
                         .ToList();
            // 清空当前 MFNLists 并添加新的数据
            MFNLists.Clear();
            foreach (var sortedItem in sortedList)
            {
                MFNLists.Add(sortedItem);
            }
        }

        /// <summary>
        /// Applies the card tab. The delay time is written first when the delay switch is on, and
        /// then the relay labels and sensor types are written. Any failure shows the shared error
        /// box and clears the spinner. After a successful write, the card sensor push is subscribed
        /// when sensors are shown, which is how a link box (which skips subscribing on read) starts
        /// receiving live sensor values.
        /// </summary>
        private async Task<bool> SetMFNDataSync()
        {
            if (MultiFunctionCardDelayEnabled)
            {
                bool isSetPowerSuccess = await SetFunDelayTime();
                if (!isSetPowerSuccess)
                {
                    NLogHelper.LogError("SetFunDelayTime Failed！");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ExternalDevice_Error"), ResultType.Fail);
                    IsMFNApplyBtnLoadingShow = false;
                    return false;
                }
            }

            if (!await SetMFNInfo())
            {
                NLogHelper.LogError("SetMFNInfo Failed！");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ExternalDevice_Error"), ResultType.Fail);
                IsMFNApplyBtnLoadingShow = false;
                return false;
            }
            else
            {
                NLogHelper.LogDebug("SetMFNDataSync Success");
            }
            IsMFNApplyBtnLoadingShow = false;
            if (MultiFunctionCardSensor)
            {
                SubscribeMFNSensorData();
            }
            return true;
        }

        /// <summary>
        /// Packs every card in MFNLists into a single request. Each card carries every relay's
        /// power index with its OnePower.Type as the label, plus every sensor's device index and
        /// type. The task completes with the device's success flag, and a null result counts as
        /// failure.
        /// </summary>
        public Task<bool> SetMFNInfo()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();

            List<FunPowerDataForLCT> cmdList = new List<FunPowerDataForLCT>();
            foreach (var item in MFNLists)
            {
                FunPowerDataForLCT funPowerLCT = new FunPowerDataForLCT();
                funPowerLCT.ConnectIndex = item.ConnectIndex;
                funPowerLCT.PortIndex = item.PortIndex;
                funPowerLCT.PowerBeanList = new List<PowerBeanInfo>();
                foreach (var powerVM in item.RelayVMs)
                {
                    funPowerLCT.PowerBeanList.Add(new PowerBeanInfo() { PowerIndex = powerVM.OnePower.PowerIndex, PowerType = powerVM.OnePower.Type });
                }
                foreach (var sensorVM in item.SensorVMs)
                {
                    funPowerLCT.ExDeviceBeanList.Add(new DeviceBeanInfo() { DeviceIndex = sensorVM.MFNSensorData.DeviceIndex, DeviceType = sensorVM.MFNSensorData.DeviceType });
                }
                cmdList.Add(funPowerLCT);
            }

            FunPowerInfoForLCT funLCT = new FunPowerInfoForLCT();
            funLCT.FunCardList = cmdList;

            // Only the success flag is read from the result. No card data comes back on this path.
            PowerService.Instance.SetFunPowerLable(funLCT, (result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置多功能卡数据成功！");
                    taskCompletionSource.SetResult(true);
                }
                else
                {
                    NLogHelper.LogError("设置多功能卡数据失败！");
                    taskCompletionSource.SetResult(false);
                }
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 单独控制某个多功能卡的某个继电器，状态：开/关
        /// </summary>
        /// <param name="relay"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public Task<bool> SetFunPowerInfo(MFNRelayVM relay, int status)
        {
            // Sends a request that holds one card and one condition, so only the chosen relay
            // changes state and the others are left as they are.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // 1. 构造集合
            var conditions = new List<FunPowerInfoSet>();

            // 2. 创建一个 FunPowerInfoSet 对象
            var funPowerInfoSet = new FunPowerInfoSet();

            // 3. 设置相应的值
            funPowerInfoSet.ConnectIndex = relay.ConnectIndex;
            funPowerInfoSet.PortIndex = relay.PortIndex;

            // 初始化 Conditions
            funPowerInfoSet.Conditions = new List<OnePowerInfo>();

            // 设置 Conditions 中的对象
            funPowerInfoSet.Conditions.Add(new OnePowerInfo()
            {
                PowerIndex = relay.OnePower.PowerIndex,
                Status = status,
            });

            // 将 FunPowerInfoSet 对象添加到 conditions 列表中
            conditions.Add(funPowerInfoSet);

            PowerService.Instance.SetFunPowerInfoByPowerIndex(conditions, (result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置多功能卡电源状态成功！");
                    taskCompletionSource.SetResult(true);
                    // The local OnePower.Status is updated only after the device confirms success.
                    // On failure, the bound status keeps its old value.
                    relay.OnePower.Status = status;
                }
                else
                {
                    NLogHelper.LogError("设置多功能卡电源状态失败！");
                    taskCompletionSource.SetResult(false);
                }
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 读取多功能卡时延状态
        /// </summary>
        /// <returns></returns>
        public Task<bool> GetFunDelayTime()
        {
            // On success the device's delay value replaces DelayTime. On failure DelayTime keeps
            // whatever it held before.
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            PowerService.Instance.GetFunDelayTime((result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    DelayTime = result.Data;
                    taskCompletionSource.SetResult(true);
                }
                else
                {
                    taskCompletionSource.SetResult(false);
                }
            });
            return taskCompletionSource.Task;
        }
        /// <summary>
        /// DelayTime is sent exactly as it is currently bound. The task reports the device's
        /// success flag.
        /// </summary>
        private Task<bool> SetFunDelayTime()
        {
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            PowerService.Instance.SetFunDelayTime(DelayTime, (result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置多功能卡延时成功！");
                    taskCompletionSource.SetResult(true);
                }
                else
                {
                    NLogHelper.LogError("设置多功能卡延时失败！");
                    taskCompletionSource.SetResult(false);
                }
            });
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 读取多功能卡传感器信息
        /// </summary>
        /// <returns></returns>
        public Task<bool> GetMFNSensorInfo()
        {
            // On success the sensors are attached to the cards already in MFNLists. For devices
            // other than a link box, the push subscription starts right after the read. A link box
            // subscribes only after a successful apply in SetMFNDataSync.
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            ExternalDeviceService.Instance.GetMFNSensorInfo((result) =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    List<MFNSensorList> mFNSensors = result.Data;
                    ParseMFNSensorData(mFNSensors);
                    // The result is set before subscribing, so an awaiting caller can continue
                    // even while registration is still in progress.
                    taskCompletionSource.SetResult(true);
                    // 如果不是联动盒，一读一订阅监听
                    if (aok != null && aok.DeviceType != brireria.Core.Device.Model.Device.DeviceType.Box)
                    {
                        SubscribeMFNSensorData();
                    }
                }
                else
                {
                    taskCompletionSource.SetResult(false);
                }
            });
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Rebuilds the SensorVMs of each card named in the device answer, matching cards by
        /// (ConnectIndex, PortIndex). Cards that are not mentioned keep their existing sensors, and
        /// an entry that matches no card is only written to the console.
        /// </summary>
        private void ParseMFNSensorData(List<MFNSensorList> MFNSensorList)
        {
            foreach (var mfnModel in MFNSensorList)
            {
                // 获取当前 MFNModel 的 ConnectIndex 和 PortIndex
                var connectIndex = mfnModel.ConnectIndex;
                var portIndex = mfnModel.PortIndex;

                // 在 MFNLists 中查找符合条件的 MFNModel
                var targetMFN = MFNLists.FirstOrDefault(mfn => mfn.ConnectIndex == connectIndex && mfn.PortIndex == portIndex);

                // The sensors are cleared first, so reading twice never duplicates rows.
                if (targetMFN != null)
                {
                    // 清空 SensorVMs，确保每次切换标签都是干净的状态
                    targetMFN.SensorVMs.Clear();

                    // 遍历当前 mfnModel 的 SensorData 列表
                    foreach (var sensor in mfnModel.SensorData)
                    {
                        // 构造新的 MFNSensorVM
                        var mfnSensorVM = new MFNSensorVM
                        {
                            MFNSensorData = sensor
                        };

                        // 初始化 SelectedMenuItem
                        mfnSensorVM.SelectedMenuItem = MFNSensorTypeItems
                            .FirstOrDefault(x =>
                            {
                                // Data holds a boxed int code from LoadSensorType. For example, a
                                // sensor with DeviceType 2 selects the item paired with the
                                // temperature text, and a code with no item leaves the selection
                                // null.
                                if (x.Data is int v1)
                                {
                                    return v1 == sensor.DeviceType;
                                }
                                return false;
                            });

                        // 将新构造的 MFNSensorVM 添加到 targetMFN 的 SensorVMs 中
                        // 注意：这里是替换，而不是追加，避免重复
                        targetMFN.SensorVMs.Add(mfnSensorVM);
                    }
                }
                else
                {
                    Console.WriteLine($"未找到匹配的 MFNModel：ConnectIndex = {connectIndex}, PortIndex = {portIndex}");
                }
            }
        }

        /// <summary>
        /// Applies pushed sensor values in place. A card is found by its indexes and a sensor by
        /// DeviceIndex. DeviceType and Data are overwritten only when Data differs. Sensors or
        /// cards that are not already shown are ignored, so a push never adds or removes rows.
        /// </summary>
        private void UpdateMFNSensorData(List<MFNSensorList> mfnSensorList)
        {
            foreach (var newMFN in mfnSensorList)
            {
                var existingMFN = MFNLists.FirstOrDefault(mfn => mfn.ConnectIndex == newMFN.ConnectIndex && mfn.PortIndex == newMFN.PortIndex);
                if (existingMFN != null)
                {
                    foreach (var newSensor in newMFN.SensorData)
                    {
                        var existingSensorVM = existingMFN.SensorVMs.FirstOrDefault(sensorVM =>
                            sensorVM.MFNSensorData.DeviceIndex == newSensor.DeviceIndex);

                        if (existingSensorVM != null)
                        {
                            if (existingSensorVM.MFNSensorData.Data != newSensor.Data)
                            {
                                existingSensorVM.MFNSensorData.DeviceType = newSensor.DeviceType;
                                existingSensorVM.MFNSensorData.Data = newSensor.Data;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 订阅多功能卡传感器数据推送
        /// </summary>
        private void SubscribeMFNSensorData()
        {
            // Listens for MFNInfo messages for the current device under the page's shared tag.
            // UnregisterExternalDeviceWebSocketTopics removes the handler by that same tag, so
            // only this page's handlers are affected.
            WebSocketManager.Instance.RegisterTopicHandler(aok?.Sn, MessageTopic.MFNInfo, true, (topic, sn, data) =>
            {
                // The handler reads aok each time it runs. After a device switch, messages that
                // still arrive for the old serial are dropped here.
                if (aok?.Sn != sn)
                {
                    NLogHelper.LogDebug("收到消息:MFN message，TreeDeviceItemModel?.SN != sn");
                    return;
                }
                if (topic == MessageTopic.MFNInfo.ToString())
                {
                    // 二进制转为Json
                    string message = Encoding.UTF8.GetString(data.ToArray());
                    // The payload is UTF-8 JSON wrapping a list of card sensor lists. A message
                    // that fails to produce data is logged, and the shown values are left
                    // unchanged.
                    NLogHelper.LogDebug("收到消息:MFN message=" + message);
                    var wsMessage = iJsonConvert.DeserializeObject<WSMessage<List<MFNSensorList>>>(message);
                    List<MFNSensorList>? mfnSensorList = wsMessage?.data;
                    if (mfnSensorList != null)
                    {
                        UpdateMFNSensorData(mfnSensorList);
                    }
                    else
                    {
                        NLogHelper.LogError("MFN message == null");
                    }
                }
            }, Websocket_Tag_ExternalDevice);
        }

        /// <summary>
        /// 加载继电器标签：默认标签、本地保存的标签及设备上已使用的标签
        /// </summary>
        private async Task LoadRelayLabelAsync(FunPowerInfo funPowerInfo)
        {
            // Rebuilds the label list from scratch. Index 0 is always the ungrouped label, index 1
            // is the single label that can be pushed to the device, and any further items are
            // custom or device-derived labels.
            RelayLabelItems.Clear();
            string defaultPtdyName = ResourceDictionaryManager.GetResource("Control_MFN_Grid_DefaultLabel_PTDY");
            // When the device supports relay power labels, a non-empty name read from the device
            // replaces the localized default for index 1.
            if (PowerConfig?.RelayPower ?? false)
            {
                // 设备上保存的标签名称优先
                string? deviceLabelName = await GetRelayPowerLabelFromDeviceAsync();
                if (!string.IsNullOrEmpty(deviceLabelName))
                {
                    defaultPtdyName = deviceLabelName;
                }
            }

            // The saved list is the JSON stored under the RelayLabel key by the add, edit and
            // delete actions. An empty value means nothing has been saved yet.
            string savedJson = SharePreference.GetInstance("NovcSharePreference.json").GetValue(ConfigKey_RelayLabel);
            ObservableCollection<ComboBoxMenuItem>? savedItems = string.IsNullOrEmpty(savedJson)
                ? null
                : JsonConvert.DeserializeObject<ObservableCollection<ComboBoxMenuItem>>(savedJson);
            if (savedItems != null)
            {
                RelayLabelItems.AddRange(savedItems);
                // Saved names for the first two entries are always overwritten. The ungrouped
                // label follows the current language, and the second label follows the device or
                // the default. A saved list with fewer than two items is used exactly as stored.
                if (RelayLabelItems.Count >= 2)
                {
                    RelayLabelItems[0].Name = ResourceDictionaryManager.GetResource("Control_MFN_Grid_DefaultLabel_UnGroup");
                    RelayLabelItems[1].Name = defaultPtdyName;
                    RelayLabelItems[1].IsCustom = true;
                    RelayLabelItems[1].CanEdit = true;
                }
            }
            else
            {
                // First use sets up the defaults: an ungrouped label that cannot be edited or
                // deleted, and a second label that can be edited but not deleted.
                RelayLabelItems.Add(new ComboBoxMenuItem { Name = ResourceDictionaryManager.GetResource("Control_MFN_Grid_DefaultLabel_UnGroup"), IsCustom = false, CanEdit = false, CanDelete = false });
                RelayLabelItems.Add(new ComboBoxMenuItem { Name = defaultPtdyName, IsCustom = true, CanEdit = true, CanDelete = false });
            }

            // Labels already used on the device are added last, so relays whose Type names a label
            // that is not saved can still resolve a selection.
            UpdateRelayLabelItems(funPowerInfo);
        }

        /// <summary>
        /// 从设备读取继电器标签名称
        /// </summary>
        private Task<string?> GetRelayPowerLabelFromDeviceAsync()
        {
            // Completes with the device's label name, or with null when the read fails or the name
            // is empty. On null the caller keeps its default name.
            var taskCompletionSource = new TaskCompletionSource<string?>();
            PowerService.Instance.GetRelayPowerInfo((result) =>
            {
                if (result != null && result.IsSuccess && result.Data != null && !string.IsNullOrEmpty(result.Data.Name))
                {
                    taskCompletionSource.SetResult(result.Data.Name);
                    return;
                }
                taskCompletionSource.SetResult(null);
            });
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 将设备上已使用但本地没有的标签加入标签列表
        /// </summary>
        private void UpdateRelayLabelItems(FunPowerInfo funPowerInfo)
        {
            // Collects the distinct non-empty Type values across all cards reported by the device.
            // Any value that is not already a label name is added as a fixed item. For example,
            // relays typed "X", "X" and "" add one "X" item if it is missing.
            if (funPowerInfo == null || funPowerInfo.FunStatusInfos == null)
            {
                return;
            }

            var usedTypes = funPowerInfo.FunStatusInfos
                .SelectMany(info => info.PowesrInfo)
                .Select(power => power.Type)
                .Where(type => !string.IsNullOrEmpty(type))
                .Distinct()
                .ToList();

            foreach (var type in usedTypes)
            {
                if (!RelayLabelItems.Any(item => item.Name == type))
                {
                    // Added items are not saved here. They are saved only when a later add, edit
                    // or delete serializes the whole list.
                    RelayLabelItems.Add(new ComboBoxMenuItem { Name = type, IsCustom = false, CanEdit = false, CanDelete = false });
                }
            }
        }

        #endregion 继电器标签

        #region MFM(EX) AD配置卡

        #region mfn传感器(曝光/温度)类型标签值

        /// <summary>
        ///  MFN(EX) 传感器类型标签集合  
        /// </summary>
        public ObservableCollection<ComboBoxMenuItem> MFNSensorTypeItems { get; set; } = new ObservableCollection<ComboBoxMenuItem>();

        /// <summary>
        /// Each item's Data is the device sensor-type code that ParseMFNSensorData compares with
        /// DeviceType: 255 pairs with the no-sensor text, 2 with temperature, 1 with humidity and 0
        /// with brightness. The list is rebuilt on every language change.
        /// </summary>
        private void LoadSensorType()
        {
            MFNSensorTypeItems.Clear();
            MFNSensorTypeItems.Add(new ComboBoxMenuItem { Name = ResourceDictionaryManager.GetResource("Control_MFN_Sensor_Grid_SensorType_NoSensor"), Data = 255, IsCustom = false, CanEdit = false, CanDelete = false });
            MFNSensorTypeItems.Add(new ComboBoxMenuItem { Name = ResourceDictionaryManager.GetResource("Control_Sensor_SensorType_Temperature"), Data = 2, IsCustom = false, CanEdit = false, CanDelete = false });
            MFNSensorTypeItems.Add(new ComboBoxMenuItem { Name = ResourceDictionaryManager.GetResource("Control_Sensor_SensorType_Humidity"), Data = 1, IsCustom = false, CanEdit = false, CanDelete = false });
            MFNSensorTypeItems.Add(new ComboBoxMenuItem { Name = ResourceDictionaryManager.GetResource("Control_Sensor_SensorType_Brightness"), Data = 0, IsCustom = false, CanEdit = false, CanDelete = false });
        }

        #endregion mfn传感器类型标签值

        #region 继电器标签增加按钮事件

        private void OnAddRelayLabelItem(object parameter)
        {
            ShowLabelAddDlg();
        }

        /// <summary>
        /// New labels can be edited and deleted. The whole list, including device-derived items, is
        /// then saved under the RelayLabel key.
        /// </summary>
        private void AddRelayLabelItemAction(string newName)
        {
            RelayLabelItems.Add(new ComboBoxMenuItem { Name = newName, IsCustom = true, CanEdit = true, CanDelete = true });
            string updatedJson = JsonConvert.SerializeObject(RelayLabelItems);
            SharePreference.GetInstance("NovcSharePreference.json").SetValue(ConfigKey_RelayLabel, updatedJson);
        }

        #endregion

        #region 继电器标签编辑事件

        private void OnEditRelayLabelItem(object parameter)
        {
            ShowLabelEditDlg(parameter);

        }

        private void EditRelayLabelItemAction(object parameter, string newName)
        {
            // Only items marked CanEdit are renamed. The new name is saved locally before anything
            // is sent to the device.
            if (parameter is ComboBoxMenuItem selectedItem && selectedItem.CanEdit)
            {
                selectedItem.Name = newName;
                // 更新 UserPreferences
                string updatedJson = JsonConvert.SerializeObject(RelayLabelItems);
                SharePreference.GetInstance("NovcSharePreference.json").SetValue(ConfigKey_RelayLabel, updatedJson);

                // 将用户自定义的标签，发送到设备
                if (RelayLabelItems.IndexOf(selectedItem) == 1) // 自定义标签只能为第二个
                {
                    // 若能力集支持则设置标签名称
                    if (PowerConfig?.RelayPower ?? false)
                    {
                        // Only the label at index 1 is sent, and only when RelayPower is
                        // supported. If the device rejects it, the user only sees a message, and
                        // the local rename and the saved JSON are kept.
                        PowerService.Instance.SetRelayPowerLable(
                            new RelayPower() { Name = newName },
                            (result) =>
                            {
                                if (result == null || !result.IsSuccess)
                                {
                                    NLogHelper.LogError("SetRelayPowerLable Failed");
                                    ResultBox.Instance.ShowResult(
                                        ResourceDictionaryManager.GetResource("Control_RelayPowerLableFailedTip"),
                                        ResultType.Fail);
                                    return;
                                }
                            });
                    }


                }
            }
        }

        #endregion

        #region 继电器标签弹窗对话框

        /// <summary>
        /// Opens a modal rename dialog sized to the main window. The dialog allows 1 to 64 letters,
        /// digits, marks, spaces and the listed symbols, and it rejects a name another label
        /// already uses.
        /// </summary>
        private void ShowLabelEditDlg(object parameter)
        {
            string CurrentName = "";
            if (parameter is ComboBoxMenuItem item && item.CanEdit)
            {
                CurrentName = item.Name;
            }
            GeneralPromptBox window = new GeneralPromptBox()
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight
            };
            if (window.DataContext is GeneralPromptBoxViewModel viewModel)
            {
                var cResult = new CustomVerificationResult() { ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists") };
                viewModel.SupportedSymbolsTip = $"{ResourceDictionaryManager.GetResource("Device_RenameTip1")}\n{ResourceDictionaryManager.GetResource("Device_RenameTip2")}\n    {ResourceDictionaryManager.GetResource("Device_RenameTip3")}";
                viewModel.Pattern = @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$";
                viewModel.Title = ResourceDictionaryManager.GetResource("Program_EditText");
                viewModel.SecondTitle = ResourceDictionaryManager.GetResource("Control_MFN_Grid_Combox_BtnAdd_SecondTitle");
                viewModel.SecondHeadVisibility = true;
                viewModel.TextBoxText = CurrentName;
                viewModel.TextBoxCustomVerification = new Func<string, CustomVerificationResult?>((res) =>
                {
                    // The same verification object is returned on every keystroke, and only its
                    // pass flag changes. Passing CurrentName lets the label keep its own name.
                    cResult.IsVerificationPassed = !LabelNameIsExist(res, CurrentName);
                    return cResult;
                });
                // The callback runs only when the dialog is confirmed, and it renames using the
                // text that was last entered.
                viewModel.CallBack = new Action<GeneralPromptBoxResultType>((res) =>
                {
                    if (res == GeneralPromptBoxResultType.Determine)
                    {
                        EditRelayLabelItemAction(parameter, viewModel.TextBoxText);
                    }
                });
            }
            window.ShowDialog();
        }

        /// <summary>
        /// Works like the edit dialog but starts with empty text and excludes no name, so any
        /// existing label name fails verification.
        /// </summary>
        private void ShowLabelAddDlg()
        {
            GeneralPromptBox window = new GeneralPromptBox()
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight
            };
            if (window.DataContext is GeneralPromptBoxViewModel viewModel)
            {
                var cResult = new CustomVerificationResult() { ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists") };
                viewModel.SupportedSymbolsTip = $"{ResourceDictionaryManager.GetResource("Device_RenameTip1")}\n{ResourceDictionaryManager.GetResource("Device_RenameTip2")}\n    {ResourceDictionaryManager.GetResource("Device_RenameTip3")}";
                viewModel.Pattern = @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$";
                viewModel.Title = ResourceDictionaryManager.GetResource("Control_MFN_Grid_Combox_BtnAdd");
                viewModel.SecondTitle = ResourceDictionaryManager.GetResource("Control_MFN_Grid_Combox_BtnAdd_SecondTitle");
                viewModel.SecondHeadVisibility = true;
                viewModel.TextBoxText = "";
                viewModel.TextBoxCustomVerification = new Func<string, CustomVerificationResult?>((res) =>
                {
                    cResult.IsVerificationPassed = !LabelNameIsExist(res);
                    return cResult;
                });
                viewModel.CallBack = new Action<GeneralPromptBoxResultType>((res) =>
                {
                    if (res == GeneralPromptBoxResultType.Determine)
                    {
                        AddRelayLabelItemAction(viewModel.TextBoxText);
                    }
                });
            }
            window.ShowDialog();
        }

        private bool LabelNameIsExist(string name, string rename = "")
        {
            // Uses an exact, case-sensitive match. For example, with labels "A" and "B" while
            // renaming "A", entering "A" is allowed and "B" is rejected. When adding, rename is
            // empty, so both are rejected.
            return RelayLabelItems.Any(x => x.Name == name) && name != rename;
        }

        #endregion

        #region 继电器标签删除按钮事件

        private void OnDeleteRelayLabelItem(object parameter)
        {
            // Only CanDelete items can be removed. Among the items built in this file that means
            // labels the user added. Items restored from saved JSON keep the flags they were saved
            // with.
            if (parameter is ComboBoxMenuItem selectedItem && selectedItem.CanDelete)
            {
                RelayLabelItems.Remove(selectedItem);
                string updatedJson = JsonConvert.SerializeObject(RelayLabelItems);
                SharePreference.GetInstance("NovcSharePreference.json").SetValue(ConfigKey_RelayLabel, updatedJson);
            }
        }

        #endregion
        #region 从 AbsSettingControlViewModel 重写的方法和事件

        /// <summary>
        /// 父类界面切换过来时回调, 多功能卡请启动回读
        /// </summary>
        /// <param name="deviceModel"></param>
        protected async override void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            // A null device clears aok and loads nothing. Otherwise the tab control stays hidden
            // while the four tabs load one after another, and the base call runs only after all of
            // them finish. The load results are ignored here, because each tab's own LoadType
            // already shows the outcome.
            if (deviceModel != null)
            {
                MainLoadType = Brireria.UI.Common.View.LoadType.Loading;
                IsShowTabControl = false;    
                aok = deviceModel;
                await LoadMFNInfo();
                await LoadSensorInfo();
                await LoadRFInfo();
                LoadConfigFiles();
                InitSelectIndex();
                MainLoadType = Brireria.UI.Common.View.LoadType.Loaded;
                IsShowTabControl = true;
            }
            else
            {
                aok = null;
            }
            // The base handler runs for both null and non-null devices, after the local state is
            // set.
            base.OnUpdateDeviceModel(deviceModel);
        }

        /// <summary>
        /// Selects the first supported tab in priority order: card 0, sensor 1, RF 2, configuration
        /// files 3. These indexes must match the tab order in the view. When no tab is supported,
        /// the index is left as it is.
        /// </summary>
        private void InitSelectIndex()
        {
            if (IsMFNExsit)
            {
                SelectedTabIndex = 0;
            }
            else if (IsSensorExsit)
            {
                SelectedTabIndex = 1;
            }
            else if (IsRFExsit)
            {
                SelectedTabIndex = 2;
            }
            else if(IsSuportTextBox)
            {
                SelectedTabIndex = 3;
            }
        }
        #endregion

        #endregion

        #region 传感器


        /// <summary>
        /// 传感器支持标志
        /// </summary>
        private bool _isSensorExsit;
        private bool _isSensorReading;
        private bool _sensorModuleStatus;
        private SensorModel? _boardSensorModel;
        private bool _isSensorApplyBtnLoadingShow = false;
        private ComboBoxMenuItem? _selectedSensorProductMenuItem;

        public bool IsSensorExsit
        {
            get => _isSensorExsit;
            set
            {
                SetProperty(ref _isSensorExsit, value);
            }
        }

        /// <summary>
        /// （本板）传感器 正在回读
        /// </summary>
        public bool IsSensorReading
        {
            get => _isSensorReading;
            set
            {
                SetProperty(ref _isSensorReading, value);
            }
        }

        /// <summary>
        /// （本板）传感器 是否回读成功
        /// </summary>
        public bool SensorModuleStatus
        {
            get => _sensorModuleStatus;
            set
            {
                SetProperty(ref _sensorModuleStatus, value);
            }
        }

        /// <summary>
        /// （本板）传感器 相关UI集合
        /// </summary>
        public SensorModel? BoardSensorModel
        {
            get => _boardSensorModel;
            set
            {
                SetProperty(ref _boardSensorModel, value);
            }
        }

        /// <summary>
        /// （本板）传感器 应用按钮加载UI
        /// </summary>
        public bool IsSensorApplyBtnLoadingShow
        {
            get => _isSensorApplyBtnLoadingShow;
            set
            {
                SetProperty(ref _isSensorApplyBtnLoadingShow, value);
            }
        }

        /// <summary>
        /// 传感器型号选择  
        /// </summary>  
        public ComboBoxMenuItem? SelectedSensorProductMenuItem
        {
            get { return _selectedSensorProductMenuItem; }
            set
            {
                _selectedSensorProductMenuItem = value;
                RaisePropertyChanged(nameof(SelectedSensorProductMenuItem));
            }
        }


        public ICommand? _addProductCommand;
        /// <summary>
        /// This stays null until sensor support is first confirmed. LoadSensorInfo then assigns a
        /// new command on every load.
        /// </summary>
        public ICommand? AddProductCommand
        {
            get { return _addProductCommand; }
            set { SetProperty(ref _addProductCommand, value); }
        }

        /// <summary>
        /// 读取传感器参数命令
        /// </summary>
        public ICommand SensorSearchCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnSensorSearchCommand, arg => true);

        /// <summary>
        /// 读取传感器参数事件
        /// </summary>
        /// <param name="obj"></param>
        private void OnSensorSearchCommand(object obj)
        {
            LoadSensorInfo();
        }

        /// <summary>
        /// 应用传感器参数命令
        /// </summary>
        public ICommand SensorApplyCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnSensorApplyCommand, arg => true);

        /// <summary>
        /// 应用传感器参数事件
        /// </summary>
        /// <param name="obj"></param>
        private void OnSensorApplyCommand(object obj)
        {
            // Apply is disabled before the write starts. SetSensorDataSync enables it again only
            // on failure.
            IsSensorApplyBtnLoadingShow = true;
            BoardSensorModel.CanSensorApply = false;
            SetSensorDataSync();
        }

        /// <summary>
        /// 判断能力集是否支持传感器
        /// </summary>
        /// <returns></returns>
        private bool IsSensorSupport()
        {
            // Sensor tab visibility follows the SensorBoard IsSupportProduct capability.
            if (aok?.SFConfig is { } sFConfig)
            {
                // 关联属性 启用传感器开关 的值。
                return sFConfig.ConfigInfo.SensorBoard.IsSupportProduct;
            }
            return false;
        }

        private async Task<bool> LoadSensorInfo()
        {
            // An unsupported sensor board stops the load before any device call and leaves
            // SensorLoadType unchanged.
            IsSensorExsit = IsSensorSupport();
            if (!IsSensorExsit)
            {
                return false;
            }

            SensorLoadType = Brireria.UI.Common.View.LoadType.Loading;

            // The board model is created once and reused on later loads, so its vendor list and
            // selection survive a read-back.
            if(BoardSensorModel == null)
            {
                BoardSensorModel = new SensorModel();
            }

            BoardSensorModel.CanSensorApply = false;

            bool isLoadSucceeded = await LoadSensorData();
            // The add-vendor command is assigned whether the read succeeded or not.
            AddProductCommand = new RelayCommand(OnAddProductItem);
            return isLoadSucceeded;
        }

        /// <summary>
        /// Writes the sensor tab in order: first the vendor configuration file, then the sensor
        /// list. Both steps mark sensors from other vendors as disconnected. On success Apply stays
        /// disabled and the board sensor push is subscribed. On failure the error box is shown and
        /// Apply is enabled again.
        /// </summary>
        public async Task<bool> SetSensorDataSync()
        {
            if (!await SetSensorVendor())
            {
                NLogHelper.LogError("SetSensorVendor Failed！");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ExternalDevice_Error"), ResultType.Fail);
                IsSensorApplyBtnLoadingShow = false;
                BoardSensorModel.CanSensorApply = true;
                return false;
            }

            if (!await SetSensorData())
            {
                NLogHelper.LogError("SetSensorData Failed！");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ExternalDevice_Error"), ResultType.Fail);
                IsSensorApplyBtnLoadingShow = false;
                BoardSensorModel.CanSensorApply = true;
                return false;
            }
            else
            {
                NLogHelper.LogDebug("SetSensorDataSync Success");
            }
            IsSensorApplyBtnLoadingShow = false;
            BoardSensorModel.CanSensorApply = false;
            SubscribeBoardSensorData();
            return true;
        }

        /// <summary>
        /// Decides which sensor configuration file to upload and then hands off to SetSensorConfig,
        /// which completes the task. It fails early when the sensor list or the selected vendor
        /// name is missing.
        /// </summary>
        public Task<bool> SetSensorVendor()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();

            if (BoardSensorModel.SensorList == null)
            {
                NLogHelper.LogError("BoardSensorModel.SensorList == null");
                taskCompletionSource.SetResult(false);
                return taskCompletionSource.Task;
            }

            // 获取当前选中的厂商名称
            var selectedVendorName = BoardSensorModel.SelectedVendor?.Name;
            if (string.IsNullOrEmpty(selectedVendorName))
            {
                NLogHelper.LogError("selectedVendorName IsNullOrEmpty");
                taskCompletionSource.SetResult(false);
                return taskCompletionSource.Task;
            }

            // 使用 SensorList 对象更新数据
            foreach (var sensor in BoardSensorModel.SensorList.Sensors)
            {
                // 不属于选中厂商的传感器标记为未连接
                if (sensor.VendorAliasName != selectedVendorName)
                {
                    // Only sensors of other vendors are changed. For example, with sensors from
                    // vendors P and Q and Q selected, P's sensors are set disconnected and Q's
                    // keep their flags.
                    sensor.Connected = false;
                }
            }

            string filePath;
            // The three built-in vendor names use the default configuration directly. They must
            // match the defaultVendors set in MergeSensorConfigs.
            if (selectedVendorName == "NovaStar"
                || selectedVendorName == "Nenghui"
                || selectedVendorName == "JXCT")
            {
                filePath = CommonFolderHelper.DefaultSupportSensorPath;
            }
            else
            {
                // A custom vendor's file is the one OnAddProductItem stored under its alias name.
                // The merged result is written to a cache file, and if merging fails the vendor
                // file is uploaded unmerged.
                var configFilePath = Path.Combine(CommonFolderHelper.SensorConfigFolder, selectedVendorName + ".json");
                var mergeResult = MergeSensorConfigs(configFilePath);
                if (mergeResult != null)
                {
                    filePath = CommonFolderHelper.GetCachePath("supportSensorConfig.json");
                    if (!FileManager.WriteJsonToFile(filePath, mergeResult))
                    {
                        NLogHelper.LogError("WriteJsonToFile Failed");
                        taskCompletionSource.SetResult(false);
                        return taskCompletionSource.Task;
                    }
                }
                else
                {
                    filePath = configFilePath;
                }
            }

            SetSensorConfig(filePath, taskCompletionSource);

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Sends the whole SensorList, including the entries for other vendors that were just
        /// marked disconnected.
        /// </summary>
        public Task<bool> SetSensorData()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            if (BoardSensorModel.SensorList == null)
            {
                taskCompletionSource.SetResult(false);
                return taskCompletionSource.Task;
            }

            // 获取当前选中的厂商名称
            var selectedVendorName = BoardSensorModel.SelectedVendor?.Name;
            if (string.IsNullOrEmpty(selectedVendorName))
            {
                taskCompletionSource.SetResult(false);
                return taskCompletionSource.Task;
            }

            // 使用 SensorList 对象更新数据
            foreach (var sensor in BoardSensorModel.SensorList.Sensors)
            {
                // 不属于选中厂商的传感器标记为未连接
                if (sensor.VendorAliasName != selectedVendorName)
                {
                    sensor.Connected = false;
                }
            }

            ExternalDeviceService.Instance.SetSensorInfo(BoardSensorModel.SensorList, (result) =>
            {
                if (result == null || !result.IsSuccess)
                {
                    NLogHelper.LogError("设置（本板）传感器数据失败！");
                    taskCompletionSource.SetResult(false);
                }
                else
                {
                    NLogHelper.LogDebug("设置（本板）传感器数据成功");
                    taskCompletionSource.SetResult(true);
                }

            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Returns the default configuration's sensors plus the custom file's sensors from vendors
        /// outside the built-in three, with the default file's OsFileNodePath. For example, 5
        /// default sensors and 3 custom sensors, one of them claiming a built-in vendor, merge to
        /// 7. The result is null when either file cannot be read.
        /// </summary>
        public SupportSensorConfigModel? MergeSensorConfigs(string configFilePath)
        {
            var baseConfig = FileManager.ObjectFromFile<SupportSensorConfigModel>(CommonFolderHelper.DefaultSupportSensorPath);
            var customConfig = FileManager.ObjectFromFile<SupportSensorConfigModel>(configFilePath);
            if (baseConfig == null || customConfig == null)
            {
                return null;
            }

            // 默认保留的三个厂商
            var defaultVendors = new HashSet<string> { "NovaStar", "Nenghui", "JXCT" };

            // 合并，不存在覆盖
            var mergedSensors = new List<SensorInfo>();
            mergedSensors.AddRange(baseConfig.Sensors);
            mergedSensors.AddRange(customConfig.Sensors.Where(s => !defaultVendors.Contains(s.VendorAliasName)));

            // 生成合并后的配置
            var mergeResult = new SupportSensorConfigModel()
            {
                OsFileNodePath = baseConfig.OsFileNodePath,
                Sensors = mergedSensors
            };

            return mergeResult;
        }

        /// <summary>  
        /// 添加传感器厂商
        /// </summary>  
        private void OnAddProductItem(object parameter)
        {
            // The WinForms file dialog is limited to a single JSON file.
            OpenFileDialog cFileDialog = new()
            {
                RestoreDirectory = true,
                Multiselect = false,
                Filter = "(*.json)|*.json"
            };
            if (cFileDialog.ShowDialog() == DialogResult.OK)
            {
                string selectedFilePath = cFileDialog.FileName;

                // 检验文件的合法性
                if (!CheckSensorConfig(selectedFilePath, out string vendorAliasName))
                {
                    // 打印错误信息并中断流程
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_Sensor_AddSensorVendor_Failed"), ResultType.Fail);
                    return;
                }

                // 将文件复制到指定目录
                string projectFolderPath = Path.Combine(CommonFolderHelper.SensorConfigFolder, vendorAliasName + ".json");
                // The file is stored under its vendor alias name, which is the path
                // SetSensorVendor later reads for that vendor.
                FileManager.CopyFile(selectedFilePath, projectFolderPath);

                // 导入成功，执行操作
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_Sensor_AddSensorVendor_Success"), ResultType.Success);
                // The vendor combo box is reloaded so that the new vendor can be selected.
                BoardSensorModel.ReloadComboBox();
            }
        }

        /// <summary>
        /// A vendor file is accepted only if it parses, contains at least one sensor, and every
        /// sensor has the same VendorAliasName. That name is returned and used as the stored file
        /// name. For example, sensors named "P", "P" and "Q" are rejected.
        /// </summary>
        private bool CheckSensorConfig(string configFilePath, out string vendorAliasName)
        {
            vendorAliasName = string.Empty;

            var configModel = FileManager.ObjectFromFile<SupportSensorConfigModel>(configFilePath);

            if (configModel == null || configModel.Sensors == null || !configModel.Sensors.Any())
            {
                return false;
            }

            var firstVendorAliasName = configModel.Sensors[0].VendorAliasName;

            // 检查所有元素是否都与第一个元素的 VendorAliasName 相同
            if (!configModel.Sensors.All(sensor => sensor.VendorAliasName == firstVendorAliasName))
            {
                return false;
            }

            // 将第一个元素的 VendorAliasName 作为参数一返回
            vendorAliasName = firstVendorAliasName;
            return true;
        }

        private Task<bool> SetSensorConfig(string configFilePath, TaskCompletionSource<bool> tcs)
        {
            // Asks the device for its sensor directory. The remote path is SensorDir without its
            // first five characters, followed by the fixed file name. The caller's completion
            // source is passed through, and the returned task is that same task.
            ExternalDeviceService.Instance.GetSensorPath((result) =>
            {
                if (result != null && result.IsSuccess && result.Data is not null)
                {
                    NLogHelper.LogDebug("获取终端配置文件路径成功！");
                    var remotePath = result.Data.SensorDir.Substring(5) + "/supportSensorConfig.json";
                    UploadSensorConfig(configFilePath, remotePath, tcs);
                }
                else
                {
                    NLogHelper.LogError("获取终端配置文件路径失败！");
                    tcs.SetResult(false);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// 上传自定义传感器配置文件到终端
        /// </summary>
        private void UploadSensorConfig(string configFilePath, string remoteFilePath, TaskCompletionSource<bool> tcs)
        {
            // Upload happens in two steps: the file is sent to the remote path, and then the
            // device is told that path together with the local file's MD5. The completion source
            // is set only at the end of the chain, or at the first failure.
            PlayControlService.Instance.SetFile(configFilePath, remoteFilePath, (result) =>
            {
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("上传自定义传感器配置文件成功");
                    SensorUpdateConfig config = new SensorUpdateConfig()
                    {
                        FilePath = remoteFilePath,
                        Md5 = FileManager.GetMD5WithFilePath(configFilePath),
                    };
                    ExternalDeviceService.Instance.SetSensorUpdateConfig(config, (result) =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug("设置传感器配置文件路径到终端成功！");
                            tcs.SetResult(true);
                        }
                        else
                        {
                            NLogHelper.LogError("设置传感器配置文件路径到终端失败！");
                            tcs.SetResult(false);
                        }

                    });
                }
                else
                {
                    NLogHelper.LogError("上传自定义传感器配置文件失败！");
                    tcs.SetResult(false);
                }

            });
        }
        /// <summary>
        /// A thin wrapper so that LoadSensorInfo awaits the callback-based read.
        /// </summary>
        private async Task<bool> LoadSensorData()
        {
            bool isLoadSuccess = await GetSensorInfo();

            return isLoadSuccess;
        }


        /// <summary>
        /// 读取传感器信息
        /// </summary>
        /// <returns></returns>
        public Task<bool> GetSensorInfo()
        {
            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
            // On success the returned list is loaded into BoardSensorModel, Apply is disabled and
            // the tab is marked Loaded. A link box subscribes to the push right after reading,
            // while other devices subscribe after a successful apply. This is the reverse of the
            // card sensor rule.
            ExternalDeviceService.Instance.GetSensorInfo((result) =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("回读（本板）传感器成功！");
                    BoardSensorModel.LoadSensorList(result.Data);
                    BoardSensorModel.CanSensorApply = false;
                    SensorLoadType = Brireria.UI.Common.View.LoadType.Loaded;
                    taskCompletionSource.SetResult(true);
                    SensorModuleStatus = true;
                    // 如果是联动盒，一读一订阅监听
                    if (aok != null && aok.DeviceType == brireria.Core.Device.Model.Device.DeviceType.Box)
                    {
                        SubscribeBoardSensorData();
                    }
                }
                else
                {
                    NLogHelper.LogError("回读（本板）传感器失败！");
                    SensorLoadType = Brireria.UI.Common.View.LoadType.Error;
                    taskCompletionSource.SetResult(false);
                    SensorModuleStatus= false;
                }

            });
            return taskCompletionSource.Task;
        }

        private void SubscribeBoardSensorData()
        {
            // Nothing is registered without a serial number, because handlers are keyed by it.
            if (string.IsNullOrEmpty(aok?.Sn))
            {
                return;
            }

            WebSocketManager.Instance.RegisterTopicHandler(aok?.Sn, Core.Device.WebSocketChannel.Model.MessageTopic.SensorBoardInfo, false, (topic, sn, data) =>
            {
                if (aok?.Sn != sn)
                {
                    NLogHelper.LogDebug("收到消息:Sensor message，TreeDeviceItemModel?.SN != sn");
                    return;
                }
                if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.SensorBoardInfo.ToString())
                {
                    // 二进制转为Json
                    string message = Encoding.UTF8.GetString(data.ToArray());
                    NLogHelper.LogDebug("收到消息:Sensor message=" + message);
                    var wsMessage = iJsonConvert.DeserializeObject<WSMessage<SensorList>>(message);
                    SensorList? sensorList = wsMessage?.data;
                    if (sensorList != null)
                    {
                        // Pushed sensors are matched by VendorAliasName and FunctionId, and only
                        // the preview unit and value are copied. Sensors missing from the shown
                        // list are ignored.
                        foreach (var newSensor in sensorList.Sensors)
                        {
                            // 根据 VendorAliasName 和 FunctionId 查找对应的 Sensor
                            var existingSensor = BoardSensorModel.SensorList.Sensors
                                .FirstOrDefault(s =>
                                    s.VendorAliasName == newSensor.VendorAliasName &&
                                    s.FunctionId == newSensor.FunctionId);

                            if (existingSensor != null)
                            {
                                // 只更新 Reading 和 Unit
                                existingSensor.PreviewUnit = newSensor.PreviewUnit;
                                existingSensor.PreviewValue = newSensor.PreviewValue;
                            }
                        }
                    }
                    else
                    {
                        NLogHelper.LogError("Sensor message == null");
                    }

                }
            }, Websocket_Tag_ExternalDevice);
        }

        #endregion

        #region RF


        private bool _isRFExsit;
        private bool _isRFReading;
        private bool _isRfExpanded;
        /// <summary>
        /// 是否显示custom tree view
        /// </summary>
        public bool IsRFExsit
        {
            get => _isRFExsit;
            set
            {
                SetProperty(ref _isRFExsit, value);
            }
        }

        /// <summary>
        /// (射频)正在回读
        /// </summary>
        public bool IsRFReading
        {
            get => _isRFReading;
            set
            {
                SetProperty(ref _isRFReading, value);
            }
        }

        /// <summary>
        /// 是否连接
        /// </summary>
        public bool IsRfExpanded
        {
            get => _isRfExpanded;
            set
            {
                // The record is updated only when the value really changes, so LanguageChanged can
                // rebuild the status text from it.
                if(_isRfExpanded != value)
                {
                    _isRfExpandedRecord = value;
                }
                SetProperty(ref _isRfExpanded, value);   
                // The status text is refreshed on every set, including when the value is
                // unchanged.
                RfExpandedString = value ? ResourceDictionaryManager.GetResource("External_RFConnect_Connected") : ResourceDictionaryManager.GetResource("External_RFConnect_DisConnected");
            }
        }

        private bool _isAutoChecked;
        /// <summary>
        /// 是否选中自动
        /// </summary>
        public bool IsAutoChecked
        {
            get => _isAutoChecked;
            set
            {
                SetProperty(ref _isAutoChecked, value);
            }
        }

        private bool _isMainDevChecked;
        /// <summary>
        /// 是否选中主机
        /// </summary>
        public bool IsMainDevChecked
        {
            get => _isMainDevChecked;
            set
            {
                SetProperty(ref _isMainDevChecked, value);
            }
        }

        private bool _isFollowDevChecked;
        /// <summary>
        /// 是否选中跟随
        /// </summary>
        public bool IsFollowDevChecked
        {
            get => _isFollowDevChecked;
            set
            {
                SetProperty(ref _isFollowDevChecked, value);
            }
        }

        private WSLoraState? _loraState;
        public WSLoraState? LoraState
        {
            get => _loraState;
            set
            {
                _loraState = value;
                RaisePropertyChanged(nameof(LoraState));
            }
        }

        private string? _loraLastSyncTime;
        public string? LoraLastSyncTime
        {
            get => _loraLastSyncTime;
            set
            {
                SetProperty(ref _loraLastSyncTime, value);
            }
        }

        private bool _iSyncTimeChecked;
        /// <summary>
        /// 是否同步时间
        /// </summary>
        public bool IsSyncTimeChecked
        {
            get => _iSyncTimeChecked;
            set
            {
                SetProperty(ref _iSyncTimeChecked, value);
            }
        }

        private bool _iSyncBrightnessChecked;
        /// <summary>
        /// 是否同步亮度
        /// </summary>
        public bool IsSyncBrightnessChecked
        {
            get => _iSyncBrightnessChecked;
            set
            {
                SetProperty(ref _iSyncBrightnessChecked, value);
            }
        }

        private bool _iSyncVoiceChecked;
        /// <summary>
        /// 是否同步音量
        /// </summary>
        public bool ISyncVoiceChecked
        {
            get => _iSyncVoiceChecked;
            set
            {
                SetProperty(ref _iSyncVoiceChecked, value);
            }
        }

        private bool _iSyncEvnChecked;
        /// <summary>
        /// 是否同步环境监测
        /// </summary>
        public bool ISyncEvnChecked
        {
            get => _iSyncEvnChecked;
            set
            {
                SetProperty(ref _iSyncEvnChecked, value);
            }
        }

        private string _groupId;
        /// <summary>
        /// 组ID
        /// </summary>
        public string GroupId
        {
            // The setter refuses any value containing characters other than ASCII letters and
            // digits, and keeps the previous ID. An empty string passes this filter but fails the
            // 1 to 64 character check in SetLoraInfo.
            get => _groupId;
            set
            {
                // 只允许输入字母和数字的正则表达式
                var regex = "^[a-zA-Z0-9]*$"; 
                if (!RegexHelper.IsTryMatch(value,regex,System.Text.RegularExpressions.RegexOptions.None))
                {
                    return;
                }

                SetProperty(ref _groupId, value);
            }
        }

        private bool _isGroupIdError ;

        public bool IsGroupIdError
        {
            get => _isGroupIdError;
            set => SetProperty(ref _isGroupIdError, value);
        }

        /// <summary>
        /// This is the initial receive type list. LanguageChanged replaces it with newly localized
        /// texts that keep the same Mvalue codes: 0 for Single and 1 for Multi.
        /// </summary>
        private ObservableCollection<MemberValue> _receiveTypeList = new ObservableCollection<MemberValue>()
        {
            new MemberValue() { Member = ResourceDictionaryManager.GetResourceObj<string>("External_ReceiveTypeSingle", "Single")?? string.Empty, Mvalue = 0 },
            new MemberValue() { Member = ResourceDictionaryManager.GetResourceObj<string>("External_ReceiveTypeMulti", "Multi")?? string.Empty, Mvalue = 1 }
        };
        /// <summary>
        /// 接收类型列表
        /// </summary>
        public ObservableCollection<MemberValue> ReceiveTypeList
        {
            get => _receiveTypeList;
            set
            {
                SetProperty(ref _receiveTypeList, value);
            }
        }

        private MemberValue? _selectedReceiveType;
        /// <summary>
        /// 选中的接收类型
        /// </summary>
        public MemberValue? SelectedReceiveType
        {
            get => _selectedReceiveType;
            set
            {
                if (value != null && _mValueRecord != value.Mvalue)
                {
                    _mValueRecord = value.Mvalue;
                }
                SetProperty(ref _selectedReceiveType, value);
                // Every assignment enables Apply, including a null assignment or one with the same
                // value. For that reason LoadRFData disables Apply only after it sets the default
                // selection.
                CanRFApply = true;
            }
        }

        private bool _canRFApply;
        /// <summary>
        /// 是否可以应用RF
        /// </summary>
        public bool CanRFApply
        {
            get => _canRFApply;
            set
            {
                SetProperty(ref _canRFApply, value);
            }
        }

        private string? _RFBtName;
        public string? RFBtName
        {
            get => _RFBtName;
            set
            {
                SetProperty(ref _RFBtName, value);
            }
        }

        private bool _isRFApplyBtnLoadingShow;
        public bool IsRFApplyBtnLoadingShow
        {
            get => _isRFApplyBtnLoadingShow;
            set
            {
                SetProperty(ref _isRFApplyBtnLoadingShow, value);
            }
        }

        private RFManageInfo _rfManageInfo;

        /// <summary>
        /// LoadRFData replaces this object on every load, and the property-change handlers are
        /// attached to each new instance.
        /// </summary>
        public RFManageInfo RFManageInfo
        {
            get => _rfManageInfo;
            set
            {
                SetProperty(ref _rfManageInfo, value);
            }
        }

        #region RF commonds
        /// <summary>
        /// 应用命令
        /// </summary>
        public ICommand RFApplyCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnRFApplyCommand, arg => true);

        /// <summary>
        /// 读取（射频控制）命令
        /// </summary>
        public ICommand RFSearchCommand => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnRFReadCommand, arg => true);


        /// <summary>
        /// 自动/主机/从机 点击命令
        /// </summary>
        public ICommand TypeRadioClick => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnTypeRadioClick, arg => true);

        #endregion

        #region RF方法
        /// <summary>
        /// 应用事件
        /// </summary>
        /// <param name="obj"></param>
        private void OnRFApplyCommand(object obj)
        {
            SetLoraInfo();
        }

        /// <summary>
        /// 读取（射频控制）
        /// </summary>
        /// <param name="obj"></param>
        private void OnRFReadCommand(object obj)
        {
            LoadRFInfo();
        }

        private void OnTypeRadioClick(object obj)
        {
            if (obj == null)
            {
                return;
            }
            // The radio parameter "0" selects the host and "1" selects the follower. Any other
            // value clears both flags.
            var param = obj.ToString();
            IsMainDevChecked = param == "0";
            IsFollowDevChecked = param == "1"; 
        }

        /// <summary>
        /// 判断能力集是否支持射频控制
        /// </summary>
        /// <returns></returns>
        private bool IsRFSupport()
        {
            // The RF tab is shown when RadioFrequencyManage.IsSupport is on. IsSupportPeripheral
            // checks IsSupportProduct of the same group instead.
            if (aok?.SFConfig is { } sFConfig)
            {
                // 关联属性 开启射频控制 开关的值
                return sFConfig.ConfigInfo.RadioFrequencyManage.IsSupport;
            }
            return false;
        }

        // 读取RF信息
        private async Task<bool> LoadRFInfo()
        {
            // An unsupported RF capability stops the load before any device call.
            IsRFExsit = IsRFSupport();
            if (!IsRFExsit)
            {
                return false;
            }
            return await LoadRFData();
        }

        private async Task<bool> LoadRFData()
        {
            RFBtName = ResourceDictionaryManager.GetResource("External_BtNameApply");
            // A fresh settings object is created for each read, so values left from a previous
            // device do not leak into the next apply.
            RFManageInfo = new RFManageInfo();
            // 先解绑避免重复订阅
            RFManageInfo.PropertyChanged -= RFManageInfo_PropertyChanged;
            RFManageInfo.PropertyChanged += RFManageInfo_PropertyChanged;
            RFManageInfo.SynchroEnable.PropertyChanged -= RFManageInfo_PropertyChanged;
            RFManageInfo.SynchroEnable.PropertyChanged += RFManageInfo_PropertyChanged;
            // The default selection is set before CanRFApply is cleared, because the
            // SelectedReceiveType setter enables Apply.
            SelectedReceiveType = ReceiveTypeList.FirstOrDefault();
            RfLoadType = Brireria.UI.Common.View.LoadType.Loading;
            CanRFApply = false;
            LoraState = null;
            return await GetRFDataSync();
        }

        private async Task<bool> GetRFDataSync()
        {
            // 射频控制
            await GetIsLoraSupport();
            // The Lora presence check only updates IsRfExpanded and IsAutoChecked. The result
            // returned is the settings read.
            var getLoraInfoRes = await GetLoraInfo();
            // The sync-time push is subscribed only when a module is present and auto sync is on.
            if (IsRfExpanded && IsAutoChecked)
            {
                SubscribeRFSyncTime();
            }
            return getLoraInfoRes;
        }

        /// <summary>
        /// RF属性改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RFManageInfo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Every property change on the settings object or its SynchroEnable enables Apply,
            // including values written by GetLoraInfo while reading back. Enable is also copied
            // back into IsAutoChecked.
            if (e.PropertyName == nameof(RFManageInfo.Enable))
            {
                IsAutoChecked = RFManageInfo.Enable;
            }
            CanRFApply = true;
        }

        /// <summary>
        /// 查询设备是否存在Lora模块
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetIsLoraSupport()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // When no module is reported, the connection flag and auto sync are both cleared,
            // which makes SetLoraInfo refuse to apply while auto stays checked.
            Bll.Device.Control.ExternalDeviceService.Instance.IsSupportLora((support) =>
            {
                if (!support)
                {
                    NLogHelper.LogInfo("Lore NotExist");
                    IsRfExpanded = false;
                    IsAutoChecked = false;
                    taskCompletionSource.SetResult(false);
                    return;
                }
                NLogHelper.LogInfo("Lore Exist");
                IsRfExpanded = true;
                taskCompletionSource.SetResult(true);
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 读取射频信息
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetLoraInfo()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // On success the device values are copied into both the UI flags and RFManageInfo. A
            // null answer or the error callback marks the tab Error and clears the connection flag
            // and auto sync.
            ExternalDeviceService.Instance.GetRFInfo((rfManageInfo) =>
            {
                if (rfManageInfo != null)
                {
                    NLogHelper.LogInfo(LogModuleType.MonitorControlViewModel, " 回读RF onGetRFSuccess：" + iJsonConvert.SerializeObject(rfManageInfo, Newtonsoft.Json.Formatting.Indented));
                    IsRFReading = false;

                    IsAutoChecked = rfManageInfo.Enable;
                    IsMainDevChecked = rfManageInfo.Mode == RFModel.Master;
                    IsFollowDevChecked = rfManageInfo.Mode == RFModel.Slave;

                    // GroupId goes through the alphanumeric filter, so an ID from the device that
                    // fails it leaves the old UI value. RFManageInfo.GroupID, on the next line,
                    // still receives the raw device value.
                    GroupId = rfManageInfo.GroupID;

                    RFManageInfo.Enable = rfManageInfo.Enable;
                    RFManageInfo.GroupID = rfManageInfo.GroupID;

                    RFManageInfo.SynchroEnable.TimeEnable = rfManageInfo.SynchroEnable.TimeEnable;
                    RFManageInfo.SynchroEnable.BrightnessEnable = rfManageInfo.SynchroEnable.BrightnessEnable;
                    RFManageInfo.SynchroEnable.VolumeEnable = rfManageInfo.SynchroEnable.VolumeEnable;
                    RFManageInfo.SynchroEnable.EnvironmentalMonitoring = rfManageInfo.SynchroEnable.EnvironmentalMonitoring;

                    // Zero counts as unset and is replaced by defaults. For example, a device
                    // reporting RetryCount 0 and Interval 300 is shown as 2 and 300.
                    RFManageInfo.RetryCount = rfManageInfo.RetryCount == 0 ? 2 : rfManageInfo.RetryCount;
                    RFManageInfo.Interval = rfManageInfo.Interval == 0 ? 500 : rfManageInfo.Interval;
                    SelectedReceiveType = rfManageInfo.Interval == 0 ? ReceiveTypeList.FirstOrDefault() : ReceiveTypeList.Skip(1).FirstOrDefault();

                    // 已经读取成功 设置 已回读
                    RfLoadType = Brireria.UI.Common.View.LoadType.Loaded;

                    taskCompletionSource.SetResult(true);
                }
                else
                {
                    RfLoadType = Brireria.UI.Common.View.LoadType.Error;
                    IsRfExpanded = false;
                    IsAutoChecked = false;
                    taskCompletionSource.SetResult(false);
                }
            }, (error) =>
            {
                NLogHelper.LogInfo(LogModuleType.MonitorControlViewModel, " 回读RF onGetRFError ");
                RfLoadType = Brireria.UI.Common.View.LoadType.Error;
                IsRfExpanded = false;
                IsAutoChecked = false;
                taskCompletionSource.SetResult(false);
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// 设置射频信息
        /// </summary>
        /// <returns></returns>
        private Task<bool> SetLoraInfo()
        {
            // 应用期间禁止再次应用
            CanRFApply = false;
            // 组ID改成字母数字校验
            var pattern = "^[a-zA-Z0-9]{1,64}$";
            // GroupId must be 1 to 64 letters or digits, checked case-insensitively with a
            // one-second regex timeout. On failure only the error flag is set, and Apply stays
            // disabled until something changes.
            if (string.IsNullOrWhiteSpace(GroupId) || !Regex.Match(GroupId, pattern, RegexOptions.IgnoreCase,TimeSpan.FromSeconds(1)).Success)
            {
                IsGroupIdError = true;
                return Task.FromResult(false);
            }
            IsGroupIdError = false;
            // 正在应用则直接返回
            if (IsRFApplyBtnLoadingShow)
            {
                // A second apply while one is still running returns false without sending
                // anything.
                return Task.FromResult(false);
            }
            // 如果lora不存在，但是勾选了自动同步，然后提示前端，并返回
            if (!IsRfExpanded && IsAutoChecked)
            {
                // Auto sync cannot be applied when no Lora module was reported.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ExternalDevice_LoraNotExist"), ResultType.Fail);
                return Task.FromResult(false);
            }
            IsRFApplyBtnLoadingShow = true;
            var rfManageInfo = RFManageInfo;
            // Mode is recomputed here from the host radio, because the property-change mapping may
            // have left it out of step.
            rfManageInfo.Mode = IsMainDevChecked ? RFModel.Master : RFModel.Slave;

            // Single receive (Mvalue 0) sends RetryCount 0 and Interval 0. Multi keeps the values
            // that were read, for example 2 and 500.
            if (SelectedReceiveType.Mvalue == 0)
            {
                rfManageInfo.RetryCount = 0;
                rfManageInfo.Interval = 0;
            }
            var taskCompletionSource = new TaskCompletionSource<bool>();

            // Both callbacks clear the spinner and reset the button text. Only success subscribes
            // again to the sync-time push, and the task result follows which callback ran.
            ExternalDeviceService.Instance.SetRFInfo(rfManageInfo, (success) =>
            {
                CanRFApply = false;
                IsRFApplyBtnLoadingShow = false;
                RFBtName = ResourceDictionaryManager.GetResource("External_BtNameApply");
                if (IsRfExpanded && IsAutoChecked)
                {
                    SubscribeRFSyncTime();
                }
                taskCompletionSource.SetResult(true);
            }, (error) =>
            {
                CanRFApply = false;
                IsRFApplyBtnLoadingShow = false;
                RFBtName = ResourceDictionaryManager.GetResource("External_BtNameApply");
                taskCompletionSource.SetResult(false);
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// This field is shared by the constructor, the finalizer and the LoraState handler. Each
        /// new message cancels and replaces it, so at most one signal timeout is pending.
        /// </summary>
        private CancellationTokenSource _cts;
        private void SubscribeRFSyncTime()
        {
            if (string.IsNullOrEmpty(aok?.Sn))
            {
                return;
            }
            // Each LoraState message refreshes the last-sync text, colour and icon, then starts a
            // 65-second timer. If no newer message cancels it, the timer marks the signal as not
            // received. For example, one message at 10:00:00 and none after shows not received at
            // about 10:01:05, while a second message at 10:00:30 restarts the window.
            WebSocketManager.Instance.RegisterTopicHandler(aok?.Sn, MessageTopic.LoraState, true, (topic, sn, data) =>
            {
                if (aok?.Sn != sn)
                {
                    NLogHelper.LogDebug("收到消息:RF message，TreeDeviceItemModel?.SN != sn");
                    return;
                }
                if (topic == MessageTopic.LoraState.ToString())
                {
                    // 取消之前的倒计时（如果存在）
                    _cts?.Cancel();
                    // The previous timer is cancelled before its source is disposed, so its
                    // pending delay ends instead of firing.
                    _cts?.Dispose();
                    _cts = new CancellationTokenSource();
                    var token = _cts.Token;

                    // 二进制转为Json
                    string message = Encoding.UTF8.GetString(data.ToArray());
                    NLogHelper.LogDebug("收到消息:RF message=" + message);
                    var wsMessage = iJsonConvert.DeserializeObject<WSMessage<WSLoraState>>(message);
                    WSLoraState? loraState = wsMessage?.data;
                    if (loraState != null)
                    {
                        int Mode = loraState.Mode;
                        // DataTime is read as Unix milliseconds and shown in local time.
                        DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds(loraState.DataTime).LocalDateTime;
                        // Mode 1 uses the send-time prefix, and every other mode uses the
                        // receive-time prefix.
                        if (Mode == 1)
                        {
                            loraState.LastSyncTime = ResourceDictionaryManager.GetResource("External_SignalSendTime") + dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            loraState.LastSyncTime = ResourceDictionaryManager.GetResource("External_SignalRecvTime") + dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        loraState.SyncTimeColor = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("SucessColor1");
                        loraState.SyncIcon = ResourceDictionaryManager.GetResourceObj<ImageSource>("TimeSyncOkDrawingImage");
                        // Assigning the property raises change notification, so bindings pick up
                        // the updated text, colour and icon.
                        LoraState = loraState;
                    }
                    else
                    {
                        NLogHelper.LogError("RF message == null");
                    }

                    // 65 秒内未收到新消息则标记为未收到信号
                    Task.Run(async () =>
                    {
                        // Cancelling the token makes the delay throw, so the not-received marking
                        // below never runs for a superseded message.
                        await Task.Delay(TimeSpan.FromSeconds(65), token);

                        // 通知 UI 线程更新属性
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // The captured loraState is the same object held by LoraState. It is
                            // changed and then assigned again to notify bindings.
                            if(loraState != null)
                            {
                                loraState.LastSyncTime = ResourceDictionaryManager.GetResource("External_SignalNotReceived");
                                loraState.SyncTimeColor = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("TextColor3");
                                loraState.SyncIcon = ResourceDictionaryManager.GetResourceObj<ImageSource>("TimeSyncErrDrawingImage");
                                LoraState = loraState;
                            }
                        });
                    }, token);
                }
            }, Websocket_Tag_ExternalDevice);
        }
        #endregion

        #endregion

        #region Common


        /// <summary>
        /// 释放资源
        /// </summary>
        public override void OnUnLoad()
        {
            // Handlers are removed under the current serial before the base unload. The FTP
            // connection is then closed if one was created.
            UnregisterExternalDeviceWebSocketTopics(aok?.Sn);
            base.OnUnLoad();
            if(curlHelper != null)
            {
                curlHelper.CloseCurl();
            }
        }

        public override void OnTreeItemModelChanged(TreeItemModel model)
        {
            // Handlers for the outgoing device are removed first, while aok still holds its
            // serial.
            UnregisterExternalDeviceWebSocketTopics(aok?.Sn);
            // 设备切换   
            if (model is TreeDeviceItemModel treeDeviceItemModel && !IsSupportPeripheral(treeDeviceItemModel))
            {
                // A device with no supported peripheral navigates the settings router back, and
                // the base handler is skipped.
                Brireria.UI.Common.Component.RouterManager.Instance.MonitorHomeSettingRouter?.GoBack();
                return ;
            }
            base.OnTreeItemModelChanged(model);
        }
        #region 初始化数据

        private bool IsSupportPeripheral(TreeDeviceItemModel treeDeviceItemModel)
        {
            // 是否支持外部设备
            // 获取树选中节点的能力集
            var configInfo = treeDeviceItemModel.DeviceModel?.SFConfig?.ConfigInfo;
            // A device counts as supported when any of four capabilities is on: function power
            // configuration, sensor board, RF product, or traffic monitoring control. For example,
            // a device with only monitoring control is supported and only shows the configuration
            // file tab.
            if (configInfo is null)
            {
                return false;
            }
            if ((configInfo.PowerManager?.FunctionPowerConfig ?? false)
                || (configInfo.SensorBoard?.IsSupportProduct ?? false)
                || (configInfo.RadioFrequencyManage?.IsSupportProduct ?? false)
                || (configInfo.Traffic?.Monitoring_Control ?? false)
                )
            {
                return true;
            }
            return false;
        }
        #endregion
        private void UnregisterExternalDeviceWebSocketTopics(string? sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }
            // These are the three topics this page registers. The shared tag limits removal to
            // this page's handlers.
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.MFNInfo, Websocket_Tag_ExternalDevice);
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.SensorBoardInfo, Websocket_Tag_ExternalDevice);
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.LoraState, Websocket_Tag_ExternalDevice);
        }
        #endregion

        #region 配置文件列表


        string? ftpPassword;
        string IpAddress;
        int FtpPort;
        /// <summary>
        /// Sets up FTP access for the configuration file tab. Without a password only a link box
        /// continues. The connection uses the device IP and FTP port, a fixed user name and the
        /// password, and the file list is loaded only when initialisation and connection both
        /// succeed.
        /// </summary>
        private void LoadConfigFiles()
        {
            IsSuportTextBox = this.IsConfigFilesSupport();
            if (!IsSuportTextBox)
            { 
                return; 
            }
            ftpPassword = aok?.GetFtpPassword();
            if (string.IsNullOrWhiteSpace(ftpPassword))
            {
                if (aok?.DeviceType != brireria.Core.Device.Model.Device.DeviceType.Box)
                {
                    // A device that is not a link box and has no FTP password only logs this, so
                    // the file list keeps its previous contents.
                    NLogHelper.LogInfo(aok?.Sn + "未设置ftp密码");
                    return;
                }
            }
            IpAddress = aok.IpAddress;
            FtpPort = aok.FtpPort;
            curlHelper = new FtpManager(IpAddress, FtpPort, "admin", ftpPassword);
            // The two numbers are passed to ConnectCurl unchanged. A failed connection leaves the
            // list and ConfigFilesLoadType unchanged.
            if (curlHelper != null && curlHelper.InitCurl() && curlHelper.ConnectCurl(20, 6000))
            {
                NLogHelper.LogDebug($"初始化FTP {aok.Sn} {IpAddress} {FtpPort}成功");
                OnLoadTextBox(null);
            }

        }

        /// <summary>  
        /// 是否支持查看配置文件
        /// </summary>  
        /// <returns></returns>  
        private bool IsConfigFilesSupport()
        {
            // The configuration file tab follows Traffic.Monitoring_Control, and a missing Traffic
            // group counts as unsupported.
            if (aok?.SFConfig is { } sFConfig)
            {
                // 关联属性 启用配置文件开关 的值。
                return sFConfig.ConfigInfo.Traffic?.Monitoring_Control == true;
            }
            return false;
        }
        /// <summary>
        /// 配置文件装载中状态
        /// </summary>
        private bool _IsTextBoxLoading;

        public bool IsTextBoxLoading
        {
            get => _IsTextBoxLoading;
            set
            {
                SetProperty(ref _IsTextBoxLoading, value);
            }
        }

        private string _TextBoxErrorMsg = "";
        /// <summary>
        /// 错误信息
        /// </summary>
        public string TextBoxErrorMsg
        {
            get => _TextBoxErrorMsg;
            set
            {
                SetProperty(ref _TextBoxErrorMsg, value);
            }
        }

        private bool _isTextBoxError;
        /// <summary>
        /// 是否显示错误日志列表
        /// </summary>
        public bool IsTextBoxError
        {
            get => _isTextBoxError;
            set
            {
                SetProperty(ref _isTextBoxError, value);
            }
        }

        private bool _isTextBoxBtnRotating;

        /// <summary>
        /// Textbox按钮是否正在旋转
        /// </summary>
        public bool IsTextBoxBtnRotating
        {
            get => _isTextBoxBtnRotating;
            set
            {
                SetProperty(ref _isTextBoxBtnRotating, value);
            }
        }

        private bool _isTextBoxBtnEnabled;

        /// <summary>
        /// Textbox按钮是否可用
        /// </summary>
        public bool IsTextBoxBtnEnabled
        {
            get => _isTextBoxBtnEnabled;
            set
            {
                SetProperty(ref _isTextBoxBtnEnabled, value);
            }
        }
        private bool _isSuportTextBox;

        /// <summary>
        /// 是否支持配置文件tab展示
        /// </summary>
        public bool IsSuportTextBox
        {
            get => _isSuportTextBox;
            set
            {
                SetProperty(ref _isSuportTextBox, value);
            }
        }
        /// <summary>
        /// A small change-notifying row for the file list. Its SetProperty raises PropertyChanged
        /// only when the value differs according to Equals.
        /// </summary>
        public class ConfigFileItem : INotifyPropertyChanged
        {
            private string _fileName;
            private bool _isEdit;
            private bool _isDelete; 

            public string FileName
            {
                get => _fileName;
                set => SetProperty(ref _fileName, value);
            }

            public bool IsEdit
            {
                get => _isEdit;
                set => SetProperty(ref _isEdit, value);
            }

            public bool IsDelete
            {
                get => _isDelete;
                set => SetProperty(ref _isDelete, value);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
            {
                if (Equals(storage, value))
                    return false;
                storage = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private List<ConfigFileItem> _configFilesList;
        /// <summary>
        /// 可用的配置文件列表
        /// </summary>
        public List<ConfigFileItem> ConfigFilesList
        {
            get => _configFilesList;
            set { 
                // HasConfigFilesList is recomputed after every assignment, and it is false for
                // null or empty lists.
                SetProperty(ref _configFilesList, value);
                if (_configFilesList != null &&  _configFilesList.Count > 0)
                {
                    HasConfigFilesList = true;
                }
                else
                {
                    HasConfigFilesList = false;
                }
            }
        }

        private bool _hasConfigFilesList;
        public bool HasConfigFilesList
        {
            get => _hasConfigFilesList;
            set => SetProperty(ref _hasConfigFilesList, value);
        }

        private ConfigFileItem _configFileSelected;
        /// <summary>
        /// 选中的配置文件
        /// </summary>
        public ConfigFileItem ConfigFilesListSelected
        {
            get => _configFileSelected;
            set => SetProperty(ref _configFileSelected, value);
        }

        public ICommand OperateND => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnOperateND, arg => true);


        private void OnOperateND(object obj)
        {
            // The command parameter must be the file name string. Anything else is ignored.
            if(obj is string filename){
                download(filename);
            }
        }

        public ICommand OperateDelete => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnOperateDelete, arg => true);
        private void OnOperateDelete(object obj)
        {
            // The delete runs only from the confirm callback of the modal dialog. Cancelling only
            // writes a log entry.
            if (obj is string filename)
            {
                ShowDialogWindow(DialogType.Delete, ResourceDictionaryManager.GetResource("ConfigFiles_Warning"), ResourceDictionaryManager.GetResource("Control_ProgramDeleteTips")
                    ,()=>delete(filename),()=> {
                        NLogHelper.LogDebug("用户取消有线");
                    });
            }
        }

        /// <summary>
        /// Empty content or tip text is replaced with the default warning and delete tip. The
        /// dialog is shown only when its DataContext is a DialogBoxViewModel.
        /// </summary>
        private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action confirmCallback = null, Action cancelCallback = null)
        {
            var win = new DialogWindow(true);
            if (win.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(dialogType);
                if (string.IsNullOrEmpty(content))
                {
                    content = ResourceDictionaryManager.GetResource("ConfigFiles_Warning");
                }

                if (string.IsNullOrEmpty(contentTip))
                {
                    contentTip = ResourceDictionaryManager.GetResource("Control_ProgramDeleteTips");
                }
                vm.Content = content;

                vm.ContentTip = contentTip;
                vm.TipsVisibility = Visibility.Visible;

                vm.CancelCallback = cancelCallback;
                vm.ConfirmCallback = confirmCallback;
                win.ShowDialog();
            }
        }

        /// <summary>  
        /// 配置文件列表读取命令
        /// </summary>  
        public ICommand LoadTextBox => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnLoadTextBox, arg => true);
        /// <summary>  
        /// 加载配置文件列表  
        /// </summary>  
        /// <param name="obj"></param>  
        public void OnLoadTextBox(object obj)
        {
            try
            {
                IsTextBoxLoading = true;
                ConfigFilesLoadType = Common.View.LoadType.Loading;
                // A link box has no FTP listing. After one second a fixed two-entry list is shown
                // from the continuation instead.
                if(aok?.DeviceType == brireria.Core.Device.Model.Device.DeviceType.Box)
                {
                    Task.Delay(1000).ContinueWith(_ =>
                    {
                        ConfigFilesList = new List<ConfigFileItem>
                        {
                            new ConfigFileItem{ FileName = "RC4-485.cfg"},
                            new ConfigFileItem { FileName = "JC6-485.cfg" },
                        };
                        ConfigFilesLoadType = Common.View.LoadType.Loaded;
                        IsTextBoxLoading = false;
                    });
                    return;
                }

                // The listing runs in the background through TaskAsyncHelper, and the second
                // delegate receives its result. A null list becomes an empty one, so the tab shows
                // Loaded with no files.
                TaskAsyncHelper.Run<List<string>>(() => {
                    string userPath = $"ftp://{IpAddress}:{@FtpPort}/{romatePath}".Replace("\\", "/");
                    return curlHelper?.GetFtpFileList(userPath);
                }, list =>{
                    ConfigFilesList = (list ?? new List<string>()).Select(x => new ConfigFileItem { FileName = x }).ToList();
                    ConfigFilesLoadType = Common.View.LoadType.Loaded;
                    IsTextBoxLoading= false;
                });
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"OnLoadTextBox load 485 list error ", ex);
                ConfigFilesLoadType = Common.View.LoadType.Error;
                IsTextBoxLoading = false;
            }
        }

        /// <summary>
        /// FTP操作对象
        /// </summary>
        FtpManager curlHelper = null;

        /// <summary>
        /// 终端配置文件目录
        /// </summary>
        private static string romatePath = "sdcard/nova/viplex_terminal/config/";

        /// <summary>
        /// Downloads one remote file into a folder the user picks, keeping its name. For a link box
        /// only a success message is shown and nothing is transferred. Download progress is written
        /// to the console.
        /// </summary>
        public void download(string obj)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                DialogResult result = fbd.ShowDialog();

                if (result == DialogResult.OK)
                {
                    if(aok?.DeviceType == brireria.Core.Device.Model.Device.DeviceType.Box)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadSuccess"), ResultType.Success);
                        return;
                    }

                    string selectedPath = fbd.SelectedPath;
                    // 文件目录。
                    string pathGo = romatePath+obj;

                    // 指定下载地址。
                    string userPath = $"ftp://{IpAddress}:{@FtpPort}/{pathGo}".Replace("\\", "/");
                    // The local target is the chosen folder plus the remote file name, and the
                    // remote URL is the configuration directory plus that same name.
                    if (curlHelper.DownloadFtpFile(Path.Combine(selectedPath, obj), userPath, (progress, total) => {
                        Console.WriteLine(progress + " / " + total);
                    })){
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadSuccess"), ResultType.Success);
                    }else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Fail);
                    }
                }
            }
        }
        public void delete(string obj)
        {
            // 联动盒只从列表中移除
            if (aok?.DeviceType == brireria.Core.Device.Model.Device.DeviceType.Box)
            {
                // A link box only removes the name from the local list. List<T> raises no
                // notifications of its own, so the property is assigned an empty list and then the
                // edited list, which runs the setter again for bindings.
                ConfigFilesList?.RemoveAll((ConfigFileItem x) => { return x.FileName == obj; });
                var list = ConfigFilesList;
                ConfigFilesList = new List<ConfigFileItem>();
                ConfigFilesList = list;
                return;
            }

            // 指定删除目录。
            string userPath = $"ftp://{IpAddress}:{@FtpPort}/{romatePath}".Replace("\\", "/");
            // After the FTP delete the directory is listed again straight away. The delete counts
            // as failed if the name is still present.
            curlHelper.DeleteFtpFile(userPath, obj);
            ConfigFilesList = curlHelper.GetFtpFileList(userPath).Select(x => new ConfigFileItem { FileName = x }).ToList();
            if (ConfigFilesList.Any((ConfigFileItem x) => { return x.FileName == obj; }))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ConfigFiles_DeleteFail"), ResultType.Fail);
                return;
            }
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ConfigFiles_DeleteSuccess"), ResultType.Success);

            // The asynchronous reload runs again so that the loading state and the bound list are
            // refreshed through the normal path.
            OnLoadTextBox(null);
        }


        /// <summary>  
        /// 应用命令  
        /// </summary>  
        public ICommand ApplyTextBox => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnApplyTextBox, arg => true);

        /// <summary>  
        /// 应用事件  
        /// </summary>  
        /// <param name="obj"></param>  
        public void OnApplyTextBox(object obj)
        {
            // The dialog accepts several .cfg files at once.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PFX Files (*.cfg)|*.cfg",
                Multiselect = true // 启用多文件选择
            };

            // 显示文件选择 对话框
            if (openFileDialog.ShowDialog() == true)
            {
                string[] filePaths = openFileDialog.FileNames; // 获取选中文件

                // 多文件上传
                Dictionary<string, string> uploadneeded = new Dictionary<string, string>();
                foreach (var item in filePaths)
                {
                    // 文件目录。
                    string pathIn = item;
                    // Each local file is mapped to the configuration directory under its own file
                    // name. The local path is the dictionary key.
                    string pathGo = romatePath + System.IO.Path.GetFileName(item);

                    // 指定上传目录。
                    string userPath = $"ftp://{IpAddress}:{@FtpPort}/{pathGo}".Replace("\\", "/");
                    uploadneeded.Add(pathIn, userPath);
                }
                Dictionary<string, bool> isSuccess = curlHelper.UploadMultipleFilesToFtp(uploadneeded);
                // The upload counts as a success when at least one file succeeded. For example, if
                // one of three files uploads, the success message is shown and the action is
                // tracked as successful.
                bool bIsSUccess = isSuccess != null && isSuccess.Count > 0 && isSuccess.Values.Any(x => x);
                MonitorControlTrackingUtil.TrackDeviceAction(Base.TrackingPoint.Models.Enums.TerminalControlOperationType.Upload_New_Profile,aok, bIsSUccess);
                if (bIsSUccess)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ConfigFiles_LoadSuccess"), ResultType.Success);
                    OnLoadTextBox(null);
                }
                else
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ConfigFiles_LoadFail"), ResultType.Fail);
                }
            }
        }
        #endregion

        public override string GetTitle()
        {
            // 终端通信 - 外部设备
            return ResourceDictionaryManager.GetResource("Control_Peripherals");
        }

        public override async Task<bool> OnReadBack()
        {
            // The configuration file list is reloaded first. The three device tabs then load one
            // after another.
            LoadConfigFiles();
            bool mfState = await LoadMFNInfo();
            bool sensorState = await LoadSensorInfo();
            bool rfState = await LoadRFInfo();
            // The result is true only when all three tabs loaded. An unsupported tab returns
            // false, so a device without RF reports false even when the other tabs loaded.
            return mfState && sensorState && rfState;
        }

        public override async Task<bool> OnApply()
        {
            // selectedName chooses both the tracking type and the write. The configuration file
            // tab and an unknown or null name return true without tracking. For example, "Sensor"
            // runs SetSensorDataSync and tracks the sensor adjustment action.
            TerminalControlOperationType? trackType = selectedName switch
            {
                MultiFunctionCard => TerminalControlOperationType.Peripheral_Setting_MFN,
                Sensor => TerminalControlOperationType.Peripheral_Setting_Adjustment_Sensor,
                RF => TerminalControlOperationType.Peripheral_Setting_Lora,
                _ => null,
            };
            var result = selectedName switch
            {
                MultiFunctionCard => await SetMFNDataSync(),
                Sensor => await SetSensorDataSync(),
                RF => await SetLoraInfo(),
                ConfigFiles => true,
                _ => true,
            };
            if (trackType.HasValue)
            {
                MonitorControlTrackingUtil.TrackDeviceAction(trackType.Value, aok, result);
            }
            return result;
        }

        public override bool OnAttached(TreeItemModel treeItemModel, Dictionary<string, object> parameter)
        {
            base.OnAttached(treeItemModel, parameter);
            // When the attach parameters hold at least two entries and DisplayTab converts to 2,
            // the RF tab is forced. The skip flag is then raised, so the next tab assignment made
            // after loading is ignored.
            if (parameter != null
                && parameter.Count >= 2
                && Convert.ToInt32(parameter["DisplayTab"]) == 2
                )
            {
                SelectedTabIndex = 2;
                _isTimeSyncSkip = true;
            }
            return true;
        }
    }
}
