/*
 * Keeps a group monitoring card's error summary in step with a set of devices. For each online
 * device it loads the program list, picks a selected program, then registers WebSocket topic
 * handlers for hardware readings, network ports, playback events and media errors or recoveries.
 * Hardware readings flow through AddOrUpdate into per-device MonitorDeviceInfos, which keep only
 * non-normal entries, while media_error and media_success rebuild or trim ProgramAbnormalInfos,
 * and SetIconInfo or ClearErrorInfo refresh the first, second and third-abnormal indicators.
 * Handlers are removed per serial number before every rebuild, on language change and on unload. A
 * lifecycle token captured before each awaited program load stops registration if the page unloads
 * meanwhile.
 */
using BLL.Program;
using Config;
using Config.Models;
using Microsoft.Practices.Composite;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Device;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Core.Device.WebSocketChannel.Model.Sending;
using Brireria.Core.Program.Models.Enums;
using Brireria.Base.FrameRouter.Service;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.ViewModel.Group;
using Brireria.UI.MonitorControl.ViewModel.Group.SettingItem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Brireria.Base.Network.WebSocket;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    public class ErrorInfoSettingItemGroupViewModel : AbsGroupSettingItemViewModel
    {
        /// <summary>
        /// Passed as the tag on every RegisterTopicHandler call here and to every
        /// UnregisterGroupDeviceCard call, so one value identifies this card's handlers both when
        /// they are added and when they are removed.
        /// </summary>
        private const string WsHandlerTag = nameof(ErrorInfoSettingItemGroupViewModel);

        private bool _isSupportWebsocket;
        /// <summary>
        /// Holds every collection and headline field the view binds to. The setter raises a change
        /// notification even when the same instance is assigned. Handlers read this property when a
        /// message arrives, not when they were registered, so they write into whichever instance is
        /// current at that moment.
        /// </summary>
        public ErrorInfoViewModelBase BaseViewModel { get => _baseViewModel; set { _baseViewModel = value; RaisePropertyChanged(nameof(BaseViewModel)); } }
        public bool IsSupportWebsocket
        {
            get => _isSupportWebsocket;
            set
            {
                // SetProperty returns true only when the value actually changes, so the
                // empty-state text is recomputed only on a real flip and not on every repeated
                // assignment.
                if (SetProperty(ref _isSupportWebsocket, value))
                {
                    UpdateNoRecordDisplayText();
                }
            }
        }

        /// <summary>
        /// Starts as the tip resource, but the constructor overwrites it: _isSupportWebsocket
        /// starts false, so UpdateNoRecordDisplayText sets "--" before the view first reads this
        /// value.
        /// </summary>
        private string _noRecordDisplayText = ResourceDictionaryManager.GetResource("MonitoringErrorTip");

        public string NoRecordDisplayText
        {
            get => _noRecordDisplayText;
            set
            {
                SetProperty(ref _noRecordDisplayText, value);
            }
        }
        /// <summary>
        /// Evaluated on every read against the current device list. With no devices, or when no
        /// device has the full config chain with HistoryRecord set, it is false.
        /// </summary>
        public bool CanNavigateToDeviceOperationLog => _deviceModelList.Any(d => d.SFConfig?.ConfigInfo?.Monitoring.HistoryRecord ?? false);// 监控中有历史记录数据，才启动操作日志模块
        public Action VideoSourceChanged { get; set; }
        /// <summary>
        /// Guards the clear-and-refill of a cached program list and the selection update inside
        /// InitProgram's result callback, so one rebuild finishes before another starts.
        /// </summary>
        private readonly object _initProgramLockObj = new();

        /// <summary>
        /// Taken by both the media_error and media_success handlers around all edits of
        /// ProgramAbnormals and ProgramAbnormalInfos, so one batch is applied whole before the
        /// other handler touches the lists.
        /// </summary>
        private readonly object _errorLockObj = new();

        private ErrorInfoViewModelBase _baseViewModel = new();

        /// <summary>
        /// 已选中的节目
        /// </summary>
        private Dictionary<string, ProgramMode> _selectedPrograms = new();

        /// <summary>
        /// 节目
        /// </summary>
        private Dictionary<string, List<ProgramMode>> _programs = new();

        /// <summary>
        /// 设备列表
        /// </summary>
        private List<DeviceModel> _deviceModelList = [];

        /// <summary>
        /// 各设备是否支持websocket[Key: sn，Value: 是否支持]
        /// </summary>
        private readonly Dictionary<string, bool> _websocketSupportBySn = new();

        // 页面生命周期令牌。防止卸载后仍执行异步加载与订阅注册
        private CancellationTokenSource _lifecycleCts = new CancellationTokenSource();
        /// <summary>
        /// The base constructor runs first. No device list or subscriptions exist yet, so only the
        /// empty-state text needs setting here.
        /// </summary>
        public ErrorInfoSettingItemGroupViewModel() : base()
        {
            UpdateNoRecordDisplayText();
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription even if this is called repeatedly,
        /// because removing a handler that is not attached to a standard event does nothing.
        /// </summary>
        public void AttachLanguageHandler()
        {
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            CommonAppConfig.AppLanguageChanged += LanguageChanged;
        }

        /// <summary>
        /// Nothing else here removes the language handler. While it stays attached, the static
        /// event keeps this instance reachable and LanguageChanged keeps running.
        /// </summary>
        public void DetachLanguageHandler()
        {
            CommonAppConfig.AppLanguageChanged -= LanguageChanged;
        }

        /// <summary>
        /// Paired with OnUnLoad. A cancelled source is replaced, while a live one is kept, so
        /// tokens already captured by running loads stay valid.
        /// </summary>
        public override void OnLoaded()
        {
            // 页面重新进入时重置生命周期令牌。配合 OnUnLoad 中的 Cancel，保证 ViewModel 复用时异步链路不会被永久中止
            if (_lifecycleCts.IsCancellationRequested)
            {
                _lifecycleCts = new CancellationTokenSource();
            }
            base.OnLoaded();
        }

        /// <summary>
        /// Rebuilds state after a language switch. Headline fields are reset, selections dropped
        /// and every device's handlers unregistered. Online devices then get a fresh program load
        /// and new subscriptions, so abnormal text built afterwards uses the new language.
        /// </summary>
        private async void LanguageChanged(object? sender, LanguageType e)
        {
            // Captured before any await, so an unload during the loop cancels this token even if
            // OnLoaded later swaps in a new source.
            var lifecycleToken = _lifecycleCts.Token;
            UpdateNoRecordDisplayText();
            // Only the headline fields are reset. MonitorDeviceInfos and ProgramAbnormalInfos keep
            // their entries until later messages or ClearErrorInfo change them.
            BaseViewModel.FirstAbnormal = null;
            BaseViewModel.SecondAbnormal = null;
            BaseViewModel.FirstMonitorInfo = null;
            BaseViewModel.IsShowThirdAbnormal = false;
            // With no selections left, media_error batches are ignored for a device until
            // InitProgram picks a program for it again.
            _selectedPrograms.Clear();

            // Every listed device is unregistered before any is re-registered.
            foreach (var deviceModel in _deviceModelList.ToList())
            {
                ErrorInfoWebSocketRegistration.UnregisterGroupDeviceCard(deviceModel.Sn, WsHandlerTag);
            }

            // The ToList copy matters here because the loop awaits. OnUpdateDeviceModelList or
            // OnUnLoad may clear _deviceModelList before the loop resumes.
            foreach (var deviceModel in _deviceModelList.ToList())
            {
                // Support is re-read from config for every listed device, before the online check.
                // An offline device in the list therefore still counts in the any-supports test.
                RefreshWebSocketSupportByPrecheck(deviceModel);

                // Offline devices get no program load and no handlers.
                if (deviceModel.Status == DeviceStatus.Online)
                {
                    await InitProgram(deviceModel);
                    // Checked after each await. If OnUnLoad ran meanwhile, the loop stops before
                    // adding handlers that would otherwise stay registered after the page is gone.
                    if (lifecycleToken.IsCancellationRequested)
                    {
                        NLogHelper.LogWarn(LogModuleType.UI, "[ErrorInfo][Group] 页面已在语言切换重载期间卸载，中止订阅注册 sn=" + deviceModel.Sn);
                        return;
                    }
                    // Media handlers come first, then the monitor topics, then play_event. All of
                    // them use WsHandlerTag.
                    SupscribeMediaError(deviceModel);
                    SupscribeMediaSuccess(deviceModel);
                    InitDeviceSubscribes(deviceModel);
                    InitProgramSubscribes(deviceModel);
                }
            }
        }
        /// <summary>
        /// 按设备配置预判是否支持 WebSocket；组内任一台支持即视为支持。
        /// </summary>
        private void RefreshWebSocketSupportByPrecheck(DeviceModel deviceModel)
        {
            // Devices without a serial number are ignored, so they never affect
            // IsSupportWebsocket. A config value of false overwrites earlier evidence for the same
            // serial number that MarkWebSocketSupportedByEvidence stored from messages.
            if (string.IsNullOrEmpty(deviceModel?.Sn)) return;
            _websocketSupportBySn[deviceModel.Sn] = deviceModel.SFConfig?.ConfigInfo?.IsSupportWebsocket == true;
            UpdateSupportWebSocketByDeviceSnapshot();
        }

        /// <summary>
        /// Every handler calls this once its payload decodes to non-null data. A device whose
        /// config says no support therefore still flips to supported when it actually sends data.
        /// </summary>
        private void MarkWebSocketSupportedByEvidence(string sn)
        {
            if (string.IsNullOrEmpty(sn)) return;
            _websocketSupportBySn[sn] = true;
            UpdateSupportWebSocketByDeviceSnapshot();
        }

        /// <summary>
        /// An empty map counts as supported; otherwise one true value is enough. Example: {A:false,
        /// B:true} gives true, while {A:false} gives false.
        /// </summary>
        private void UpdateSupportWebSocketByDeviceSnapshot()
        {
            IsSupportWebsocket = _websocketSupportBySn.Count == 0
                                 || _websocketSupportBySn.Values.Any(x => x);
        }

        /// <summary>
        /// The tip resource is shown only while support is assumed, and "--" otherwise. It reads
        /// the backing field, so it must run after the field is set, as the IsSupportWebsocket
        /// setter does.
        /// </summary>
        private void UpdateNoRecordDisplayText()
        {
            NoRecordDisplayText = _isSupportWebsocket
                ? ResourceDictionaryManager.GetResource("MonitoringErrorTip")
                : "--";
        }


        /// <summary>
        /// Drops this device's whole abnormal entry, then recomputes the headline from the
        /// remaining devices' modes in list order. Example: if two other devices still hold 1 and 3
        /// modes, the flattened list has 4 entries. The first two become First and Second, and the
        /// third-abnormal flag is set. The flat ProgramAbnormals list is not touched here.
        /// </summary>
        public void ClearErrorInfo(DeviceModel deviceModel)
        {
            BaseViewModel.FirstAbnormal = null;
            BaseViewModel.SecondAbnormal = null;
            BaseViewModel.IsShowThirdAbnormal = false;
            var needClearInfo = BaseViewModel.ProgramAbnormalInfos.FirstOrDefault(x => x.Sn == deviceModel.Sn);
            if (needClearInfo != null)
            {
                BaseViewModel.ProgramAbnormalInfos.Remove(needClearInfo);
            }
            var modeList = BaseViewModel.ProgramAbnormalInfos.SelectMany(x => x.ProgramAbnormalModes)
                .ToList();
            if (modeList.Count >= 1)
            {
                BaseViewModel.FirstAbnormal = modeList[0];
            }
            if (modeList.Count >= 2)
            {
                BaseViewModel.SecondAbnormal = modeList[1];
            }
            if (modeList.Count >= 3)
            {
                BaseViewModel.IsShowThirdAbnormal = true;
            }
        }

        /// <summary>
        /// 初始websocket设备订阅
        /// </summary>
        /// <param name="deviceModel"></param>
        public void InitDeviceSubscribes(DeviceModel deviceModel)
        {
            // Registers six monitor-topic handlers for this device. Each handler decodes the UTF-8
            // JSON payload and marks WebSocket support on non-null data. It then turns the reading
            // into one MonitorInfo keyed by WarnInfoType, which AddOrUpdate stores, replaces or
            // removes.
            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.monitor_fpga_state, true, (topic, sn, data) =>
            {
                // The topic string is compared again inside the callback, so a handler ignores any
                // other topic delivered to it.
                if (topic == MessageTopic.monitor_fpga_state.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<WSFpgaState>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug("收到消息:" + obj);
                    WSFpgaState tData = obj.GetData();
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息:" + tData);
                        MonitorInfo monitorInfo = new();
                        monitorInfo.WarnInfoType = WarnInfoEnum.FPGA_Load_Status_On_SendingCard;
                        // State true maps to Normal, which makes AddOrUpdate remove any earlier
                        // FPGA entry for this device instead of storing one.
                        monitorInfo.State = tData.State ? StateEnum.Normal : StateEnum.Warn;
                        // The value is empty because only the state matters for this entry.
                        monitorInfo.Value = string.Empty;
                        AddOrUpdate(deviceModel, monitorInfo);
                    }
                }
            }, WsHandlerTag);

            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.monitor_memory_info, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.monitor_memory_info.ToString())
                {
                    // Among the monitor-topic handlers, only this one catches its own exceptions,
                    // so a bad memory payload is logged rather than thrown out of the callback.
                    try
                    {
                        var msg = Encoding.UTF8.GetString(data.ToArray());
                        NLogHelper.LogDebug("收到消息:" + msg);
                        var obj = iJsonConvert.DeserializeObject<WSMessage<WSMemoryInfo>>(Encoding.UTF8.GetString(data.Span));
                        NLogHelper.LogDebug("收到消息:" + obj);
                        WSMemoryInfo tData = obj?.GetData();
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                            // Used percentage is computed from available and total memory, with
                            // the product taken before the division. Example: total 8000 and
                            // available 2000 give 100 - 200000 / 8000 = 75.
                            var memoryUsageValue = 100 - tData.MemoryUsage.AvailableMemory * 100 / tData.MemoryUsage.TotalMemory;
                            NLogHelper.LogDebug("收到消息:" + tData);
                            MonitorInfo monitorInfo = new();
                            monitorInfo.Value = $"{memoryUsageValue}";
                            monitorInfo.WarnInfoType = WarnInfoEnum.Memory;
                            monitorInfo.Unit = "%";
                            // Only values strictly above 95 warn. Exactly 95 stays Normal and
                            // removes an earlier memory entry.
                            monitorInfo.State = (memoryUsageValue > 95) ? StateEnum.Warn : StateEnum.Normal;
                            AddOrUpdate(deviceModel, monitorInfo);
                        }
                    }
                    catch (Exception e)
                    {
                        NLogHelper.LogError("订阅主题monitor_memory_info异常", e);
                    }
                }
            }, WsHandlerTag);

            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.monitor_cpu_temperature, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.monitor_cpu_temperature.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<WsCpuTemperature>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    WsCpuTemperature? tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息:monitor_cpu_temperature" + iJsonConvert.SerializeObject(tData, 1));
                        MonitorInfo monitorInfo = new();
                        monitorInfo.Value = $"{tData.Value}";
                        monitorInfo.WarnInfoType = WarnInfoEnum.CPUChipTemp;
                        monitorInfo.Unit = "℃";
                        monitorInfo.State = StateEnum.Normal;
                        // Range.First and Range.Last act as the lower and upper bounds, and a
                        // value equal to either bound stays Normal. Example: with Range [0, 80],
                        // 85 gives HightError, -5 gives LowerError, and 80 stays Normal, which
                        // removes an earlier CPU temperature entry.
                        if (tData.Value > tData.Range.Last)
                        {
                            monitorInfo.State = StateEnum.HightError;
                        }
                        else if (tData.Value < tData.Range.First)
                        {
                            monitorInfo.State = StateEnum.LowerError;
                        }
                        AddOrUpdate(deviceModel, monitorInfo);
                    }
                }
            }, WsHandlerTag);

            // Board temperature uses the CPU temperature payload type and the same bound checks.
            // Only WarnInfoType MainboardTemp keeps its stored entry apart from the CPU one.
            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.monitor_board_temperature, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.monitor_board_temperature.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<WsCpuTemperature>>(Encoding.UTF8.GetString(data.ToArray()));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    WsCpuTemperature? tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息monitor_board_temperature:" + iJsonConvert.SerializeObject(tData, 1));
                        MonitorInfo monitorInfo = new();
                        monitorInfo.Value = $"{tData.Value}";
                        monitorInfo.WarnInfoType = WarnInfoEnum.MainboardTemp;
                        monitorInfo.Unit = "℃";
                        monitorInfo.State = StateEnum.Normal;
                        if (tData.Value > tData.Range.Last)
                        {
                            monitorInfo.State = StateEnum.HightError;
                        }
                        else if (tData.Value < tData.Range.First)
                        {
                            monitorInfo.State = StateEnum.LowerError;
                        }
                        AddOrUpdate(deviceModel, monitorInfo);
                    }
                }
            }, WsHandlerTag);

            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.device_out_port_net, true, (topic, sn, data) =>
            {
                // warnInfo starts null. C# string concatenation treats null as empty, so the first
                // abnormal port turns it into text such as "P1、".
                string? warnInfo = null;
                if (topic == MessageTopic.device_out_port_net.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<List<PortInfo>>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    var tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息devive_out_port_net:" + iJsonConvert.SerializeObject(tData, 1));
                        // An empty port list leaves the stored network entry unchanged, since
                        // neither branch below runs.
                        if (tData.Count > 0)
                        {
                            foreach (var info in tData)
                            {
                                if (info.IsAbnormality)
                                {
                                    // Ports are shown 1-based. Example: abnormal entries with
                                    // Index 0 and 2 build "P1、P3、".
                                    warnInfo += $"P{info.Index + 1}";
                                    warnInfo += "、";
                                }
                            }
                            // When no port is abnormal, warnInfo stays null, the Normal branch
                            // runs, and any earlier cable warning for this device is removed.
                            if (warnInfo != null && !string.IsNullOrWhiteSpace(warnInfo))
                            {
                                // Drops the trailing separator, so "P1、P3、" becomes "P1、P3".
                                warnInfo = warnInfo.Substring(0, warnInfo.Length - 1);
                                MonitorInfo monitorInfo = new();
                                monitorInfo.Value = warnInfo;
                                monitorInfo.WarnInfoType = WarnInfoEnum.NetworkCableDisconnect;
                                monitorInfo.Unit = "";
                                monitorInfo.State = StateEnum.Warn;
                                AddOrUpdate(deviceModel, monitorInfo);
                            }
                            else
                            {
                                MonitorInfo monitorInfo = new();
                                monitorInfo.WarnInfoType = WarnInfoEnum.NetworkCableDisconnect;
                                monitorInfo.Unit = "";
                                monitorInfo.State = StateEnum.Normal;
                                AddOrUpdate(deviceModel, monitorInfo);
                            }
                        }
                    }
                }
            }, WsHandlerTag);

            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.monitor_fan_speed, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.monitor_fan_speed.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<WSFanSpeed>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    var tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息monitor_fan_speed:" + iJsonConvert.SerializeObject(tData, 1));
                        MonitorInfo monitorInfo = new();
                        monitorInfo.Value = $"{tData.Value}";
                        monitorInfo.WarnInfoType = WarnInfoEnum.ChassisFan;
                        monitorInfo.Unit = "r/m";
                        // IsAbnormality alone decides the state. The speed value and the r/m unit
                        // are set either way, but a Normal entry is dropped by AddOrUpdate rather
                        // than stored.
                        monitorInfo.State = tData.IsAbnormality ? StateEnum.Warn : StateEnum.Normal;
                        AddOrUpdate(deviceModel, monitorInfo);
                    }
                }
            }, WsHandlerTag);
        }
        /// <summary>
        /// 设置监控信息的Index 
        /// </summary>
        /// <param name="currentMonitorDeviceInfo"></param>
        private void SetMonitorIndex(MonitorDeviceInfo? currentMonitorDeviceInfo)
        {
            // Renumbers entries 1, 2, 3… in their current collection order, closing the gap left
            // by a removed entry. Only the ToList copy is iterated; the MonitorInfo objects in the
            // collection are the ones changed. A null argument does nothing.
            int first = 1;
            if (currentMonitorDeviceInfo != null)
            {
                currentMonitorDeviceInfo.MonitorInfos.ToList().ForEach(r =>
                {
                    r.Index = first++;
                });
            }
        }
        /// <summary>
        /// 初始节目订阅
        /// </summary>
        /// <param name="deviceModel"></param>
        public void InitProgramSubscribes(DeviceModel deviceModel)
        {
            // play_event decides which program's media errors count for this device. PlayType 2
            // empties the selection and clears the device's errors, but only if the device already
            // has a selection entry. PlayType 0 or 1 looks the program up in the cached list. Any
            // other PlayType only marks support.
            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.play_event, false, async (topic, sn, data) =>
            {
                if (topic == MessageTopic.play_event.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<WSPlayEvent>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    WSPlayEvent? tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        if (tData.PlayType == 2)
                        {
                            if (_selectedPrograms.ContainsKey(deviceModel.Sn))
                            {
                                _selectedPrograms[deviceModel.Sn] = null;
                                ClearErrorInfo(deviceModel);
                            }
                            return;
                        }
                        if (tData.PlayType == 0 || tData.PlayType == 1)
                        {
                            NLogHelper.LogDebug("收到消息play_event:" + iJsonConvert.SerializeObject(tData, 1));
                            List<ProgramMode> programs;
                            // Unseen devices get an empty list stored under their serial number.
                            // InitProgram later refills this same list instance, so the lookup
                            // below sees its result on the next event.
                            if (_programs.ContainsKey(deviceModel.Sn))
                            {
                                programs = _programs[deviceModel.Sn];
                            }
                            else
                            {
                                programs = new();
                                _programs.Add(deviceModel.Sn, programs);
                            }
                            var program = programs.FirstOrDefault(r => r.Id == tData.Id);
                            // An unknown id means the cache is stale. The device's program list is
                            // refreshed (online devices only), its errors are cleared, and
                            // InitProgram reloads the programs and reselects the playing one.
                            if (program == null)
                            {
                                if (deviceModel.Status == DeviceStatus.Online)
                                {
                                    await DeviceProgramManager.Instance.UpdateDeviceProgramList(deviceModel);
                                }
                                ClearErrorInfo(deviceModel);
                                await InitProgram(deviceModel);
                            }
                            else
                            {
                                // A known id changes the selection only when it differs, and only
                                // for devices that already have a selection entry. Switching
                                // clears the device's abnormal entry, so errors for the old
                                // program are no longer shown.
                                if (_selectedPrograms.ContainsKey(deviceModel.Sn))
                                {
                                    if (_selectedPrograms[deviceModel.Sn] != program)
                                    {
                                        _selectedPrograms[deviceModel.Sn] = program;
                                        ClearErrorInfo(deviceModel);
                                    }
                                }
                            }
                        }
                    }
                }
            }, WsHandlerTag);
        }

        /// <summary>
        /// 初始节目
        /// </summary>
        /// <param name="deviceModel"></param>
        public async Task<bool> InitProgram(DeviceModel deviceModel)
        {
            // Reuses the cached list for this serial number or stores a new one. The callback then
            // refills that same instance, so every reader of _programs sees the new contents.
            List<ProgramMode> programs;
            if (_programs.ContainsKey(deviceModel.Sn))
            {
                programs = _programs[deviceModel.Sn];
            }
            else
            {
                programs = new();
                _programs.Add(deviceModel.Sn, programs);
            }
            // Turns the callback-based GetDeviceProgramList into something awaitable. Each path in
            // the callback resolves the task once through TrySetResult, and the method returns
            // whatever was set.
            TaskCompletionSource<bool> tcs = new();
            DeviceProgramManager.Instance.GetDeviceProgramList((result) =>
            {
                // A reply for a different serial number resolves false and changes nothing.
                if (deviceModel != null && result.Sn != deviceModel.Sn)
                {
                    tcs.TrySetResult(false);
                    return;
                }
                // Only code 0 rebuilds the list. Any other code resolves false and keeps the old
                // programs and selection.
                if (result.Code == 0)
                {
                    lock (_initProgramLockObj)
                    {
                        // The list is cleared before the null check. A success reply without
                        // programInfos therefore leaves an empty list, keeps the previous
                        // selection, and returns false.
                        if (programs.Count > 0)
                        {
                            programs.Clear();
                        }

                        var infos = result?.Data?.programInfos;
                        if (infos == null)
                        {
                            tcs.TrySetResult(false);
                            return;
                        }
                        foreach (var info in infos)
                        {
                            ProgramMode program = new();
                            if (info.programBaseInfo != null)
                            {
                                program.Duration = info.programBaseInfo.duration;
                                program.IsSchedule = info.programBaseInfo.isSchedule;
                            }
                            program.ProgramName = info.name;
                            // statusCode 1 marks a program as both selected and playing.
                            program.IsSelected = info.statusCode == 1;
                            program.IsPlaying = info.statusCode == 1;
                            program.StatusCode = info.statusCode;
                            program.identifier = info.identifier;
                            program.Id = info.id;
                            programs.Add(program);
                        }
                        // The selection is the first playing program, or else the first program.
                        // Example: statuses 0, 1, 0 select the second entry, and 0, 0 select the
                        // first. An empty list leaves the previous selection in place.
                        if (programs.Count > 0)
                        {
                            var programMode = programs.FirstOrDefault(r => r.IsPlaying);
                            if (deviceModel != null)
                            {
                                if (programMode == null)
                                {
                                    if (_selectedPrograms.ContainsKey(deviceModel.Sn))
                                    {
                                        _selectedPrograms[deviceModel.Sn] = programs[0];
                                    }
                                    else
                                    {
                                        _selectedPrograms.Add(deviceModel.Sn, programs[0]);
                                    }
                                }
                                else
                                {
                                    if (_selectedPrograms.ContainsKey(deviceModel.Sn))
                                    {
                                        _selectedPrograms[deviceModel.Sn] = programMode;
                                    }
                                    else
                                    {
                                        _selectedPrograms.Add(deviceModel.Sn, programMode);
                                    }
                                }
                            }
                        }
                        // True is also returned when the reply held an empty, non-null
                        // programInfos list.
                        tcs.TrySetResult(true);
                    }
                }
                else
                {
                    tcs.TrySetResult(false);
                }
            }, deviceModel, DeviceProgramManager.Instance.GetCompleteParamInfoReq);

            // Completes only once the callback sets a result. Callers await this before
            // registering handlers, so a selection exists when media_error starts checking.
            return await tcs.Task;
        }

        /// <summary>
        /// 订阅节目播放成功
        /// </summary>
        /// <param name="deviceModel"></param>
        private void SupscribeMediaSuccess(DeviceModel deviceModel)
        {
            // Reverses media_error entries item by item. Each item is matched by serial number,
            // media id and mapped media type, then removed from the flat ProgramAbnormals list and
            // from the device's entry.
            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.media_success, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.media_success.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<List<WSWidgetErrInfo>>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    var tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息media_success " + deviceModel.Sn + ":" + iJsonConvert.SerializeObject(tData, 1));
                        // An empty batch is logged and ignored, leaving current errors as they
                        // are.
                        if (tData.Count == 0)
                        {
                            NLogHelper.LogInfo("websocket 节目异常上报数据长度为0");
                            return;
                        }
                        lock (_errorLockObj)
                        {
                            try
                            {
                                foreach (var item in tData)
                                {
                                    // An item whose ErrType has no mapping is logged and skipped,
                                    // so it cannot remove anything.
                                    if (!ProgramAbnormalMediaTypeMapper.TryMap(item.ErrType, out var mediaType))
                                    {
                                        NLogHelper.LogWarn($"media_success收到未知节目类型，SN={deviceModel.Sn}，type={item.ErrType}，mediaId={item.MediaId}");
                                        continue;
                                    }
                                    var abnormal = BaseViewModel.ProgramAbnormals.FirstOrDefault(x => x.Sn == deviceModel.Sn && x.MediaId == item.MediaId && x.MediaType == mediaType);
                                    if (abnormal != null)
                                    {
                                        BaseViewModel.ProgramAbnormals.Remove(abnormal);
                                    }

                                    var abnormalInfo = BaseViewModel.ProgramAbnormalInfos.FirstOrDefault(x => x.Sn == deviceModel.Sn);
                                    if (abnormalInfo != null)
                                    {
                                        abnormalInfo.ProgramAbnormalModes.RemoveAll(x => x.MediaId == item.MediaId && x.MediaType == mediaType);
                                        // A device with no modes left loses its whole entry, so it
                                        // no longer counts in SetIconInfo or ClearErrorInfo.
                                        if (abnormalInfo.ProgramAbnormalModes.Count == 0)
                                        {
                                            BaseViewModel.ProgramAbnormalInfos.Remove(abnormalInfo);
                                        }
                                    }
                                }
                                // Headline indicators are recomputed once per batch, after all
                                // removals.
                                SetIconInfo();
                            }
                            catch (Exception e)
                            {
                                NLogHelper.LogError("SupscribeMediaSuccess处理错误", e);
                            }
                        }
                    }
                }
            }, WsHandlerTag);
        }

        /// <summary>
        /// 订阅节目播放状态通知
        /// </summary>
        /// <param name="deviceModel"></param>
        private void SupscribeMediaError(DeviceModel deviceModel)
        {
            // Each accepted batch replaces the device's error set. The existing entry is removed
            // and a new ProgramAbnormalInfo is built from all items, numbered in arrival order.
            WebSocketManager.Instance.RegisterTopicHandler(deviceModel.Sn, MessageTopic.media_error, true, (topic, sn, data) =>
            {
                if (topic == MessageTopic.media_error.ToString())
                {
                    var obj = iJsonConvert.DeserializeObject<WSMessage<List<WSWidgetErrInfo>>>(Encoding.UTF8.GetString(data.Span));
                    NLogHelper.LogDebug($"收到消息:{obj}");
                    var tData = obj?.data;
                    if (tData != null)
                    {
                        MarkWebSocketSupportedByEvidence(deviceModel.Sn);
                        NLogHelper.LogDebug("收到消息media_error " + deviceModel.Sn + ":" + iJsonConvert.SerializeObject(tData, 1));
                        // An empty batch is logged and ignored, leaving current errors as they
                        // are.
                        if (tData.Count == 0)
                        {
                            NLogHelper.LogInfo("websocket 节目异常上报数据长度为0");
                            return;
                        }
                        // A batch is used only if the device has a selection and the first item's
                        // ProgramId equals the selected program's Id. Only the first item's id is
                        // checked.
                        if (_selectedPrograms.ContainsKey(deviceModel.Sn))
                        {
                            if (_selectedPrograms[deviceModel.Sn]?.Id != tData[0].ProgramId)
                                return;
                        }
                        else
                        {
                            return;
                        }

                        var index = 0;
                        lock (_errorLockObj)
                        {
                            try
                            {
                                // The flat ProgramAbnormals list is cleared for all devices, not
                                // just this one, before this batch's modes are added.
                                BaseViewModel.ProgramAbnormals.Clear();
                                var abnormalInfos = BaseViewModel.ProgramAbnormalInfos.FirstOrDefault(x => x.Sn == deviceModel.Sn);
                                if (abnormalInfos != null)
                                {
                                    BaseViewModel.ProgramAbnormalInfos.Remove(abnormalInfos);
                                }
                                ProgramAbnormalInfo info = new ProgramAbnormalInfo();
                                info.DeviceName = deviceModel.AliasName;
                                info.Sn = deviceModel.Sn;
                                // The program name comes from the cached list. If the id is not
                                // found there, ProgramName stays null.
                                if (_programs.ContainsKey(deviceModel.Sn))
                                {
                                    var program = _programs[deviceModel.Sn].FirstOrDefault(x => x.Id == tData.FirstOrDefault()?.ProgramId);
                                    info.ProgramName = program?.ProgramName;
                                }
                                info.Sn = deviceModel.Sn;
                                var tmpProgramAb = BaseViewModel.ProgramAbnormalInfos.FirstOrDefault(x => x.Sn == deviceModel.Sn);
                                if (tmpProgramAb != null)
                                {
                                    BaseViewModel.ProgramAbnormalInfos.Remove(tmpProgramAb);
                                }
                                if (BaseViewModel.ProgramAbnormalInfos.Contains(info) == false)
                                {
                                    BaseViewModel.ProgramAbnormalInfos.Add(info);
                                }
                                foreach (var item in tData)
                                {
                                    // Number runs 1, 2, 3… in batch order.
                                    ++index;
                                    ProgramAbnormalMode abnormal = new ProgramAbnormalMode();
                                    abnormal.Number = index;
                                    abnormal.PageName = item.PageName;
                                    // State and ErrorCode both take the reported code.
                                    abnormal.State = item.ErrorCode;
                                    abnormal.ErrorCode = item.ErrorCode;
                                    abnormal.PageId = item.PageId;
                                    abnormal.MediaId = item.MediaId;
                                    abnormal.Sn = deviceModel.Sn;
                                    BaseViewModel.ProgramAbnormals.Add(abnormal);
                                    info.ProgramAbnormalModes.Add(abnormal);
                                    // The code selects the localized detail text, the type label,
                                    // and the MediaType that media_success later compares against.
                                    // A code outside 0 to 17 leaves all three fields unset on the
                                    // mode.
                                    switch (item.ErrorCode)
                                    {
                                        case 0:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo0");
                                            abnormal.MediaType = MediaTypeEnum.Switcher;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_HDMIIN");
                                            break;
                                        case 1:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo1");
                                            abnormal.MediaType = MediaTypeEnum.DataBase;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase");
                                            break;
                                        case 2:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo2");
                                            abnormal.MediaType = MediaTypeEnum.DataBase;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase");
                                            break;
                                        case 3:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo3");
                                            abnormal.MediaType = MediaTypeEnum.StreamVideo;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO");
                                            break;
                                        case 4:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo4");
                                            abnormal.MediaType = MediaTypeEnum.StreamVideo;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO");
                                            break;
                                        case 5:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo5");
                                            abnormal.MediaType = MediaTypeEnum.StreamVideo;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO");
                                            break;
                                        case 6:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo6");
                                            abnormal.MediaType = MediaTypeEnum.Html;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html");
                                            break;
                                        case 7:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo7");
                                            abnormal.MediaType = MediaTypeEnum.Html;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html");
                                            break;
                                        case 8:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo8");
                                            abnormal.MediaType = MediaTypeEnum.Html;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html");
                                            break;
                                        case 9:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo9");
                                            abnormal.MediaType = MediaTypeEnum.Weather;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_weather");
                                            break;
                                        case 10:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo10");
                                            abnormal.MediaType = MediaTypeEnum.Weather;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_weather");
                                            break;
                                        case 11:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo11");
                                            abnormal.MediaType = MediaTypeEnum.RealTime;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_RT_MEDIA");
                                            break;
                                        case 12:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo12");
                                            abnormal.MediaType = MediaTypeEnum.DataBase;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase");
                                            break;
                                        case 13:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo13");
                                            abnormal.MediaType = MediaTypeEnum.DataBase;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase");
                                            break;
                                        case 14:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo14");
                                            abnormal.MediaType = MediaTypeEnum.StreamVideo;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO");
                                            break;
                                        case 15:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo15");
                                            abnormal.MediaType = MediaTypeEnum.Html;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html");
                                            break;
                                        case 16:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo16");
                                            abnormal.MediaType = MediaTypeEnum.Rss;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_RSS");
                                            break;
                                        case 17:
                                            abnormal.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo17");
                                            abnormal.MediaType = MediaTypeEnum.Rss;
                                            abnormal.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_RSS");
                                            break;
                                    }
                                }
                                // Headline indicators are recomputed after the whole batch, still
                                // under the lock.
                                SetIconInfo();
                            }
                            catch (Exception e)
                            {
                                NLogHelper.LogError("SupscribeMediaError处理错误", e);
                            }
                        }
                    }
                }
            }, WsHandlerTag);
        }

        /// <summary>
        /// 设置icon属性和个数
        /// </summary>
        private void SetIconInfo()
        {
            // Flattens all devices' modes in list order. The first two fill the slots, and any
            // third or later mode only sets IsShowThirdAbnormal. Example: 5 modes give models[0],
            // models[1] and the flag true; no modes clear everything.
            var models = BaseViewModel.ProgramAbnormalInfos.SelectMany(x => x.ProgramAbnormalModes).ToList();

            if (models.Count == 1)
            {
                BaseViewModel.FirstAbnormal = models[0];
                BaseViewModel.SecondAbnormal = null;
                BaseViewModel.IsShowThirdAbnormal = false;
            }
            else if (models.Count == 2)
            {
                BaseViewModel.FirstAbnormal = models[0];
                BaseViewModel.SecondAbnormal = models[1];
                BaseViewModel.IsShowThirdAbnormal = false;
            }
            else if (models.Count >= 3)
            {
                BaseViewModel.FirstAbnormal = models[0];
                BaseViewModel.SecondAbnormal = models[1];
                BaseViewModel.IsShowThirdAbnormal = true;
            }
            else
            {
                BaseViewModel.FirstAbnormal = null;
                BaseViewModel.SecondAbnormal = null;
                BaseViewModel.IsShowThirdAbnormal = false;
            }
        }

        /// <summary>
        /// 添加或更新监控信息
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <param name="info"></param>
        private void AddOrUpdate(DeviceModel deviceModel, MonitorInfo info)
        {
            // Keeps one MonitorInfo per WarnInfoType for each device and stores only non-normal
            // readings. A device entry created here is added to MonitorDeviceInfos only once it
            // holds at least one entry.
            var monitorDeviceInfo = BaseViewModel.MonitorDeviceInfos.FirstOrDefault(x => x.Sn == deviceModel.Sn);
            // 不存在就新建
            if (monitorDeviceInfo == null)
            {
                monitorDeviceInfo = new()
                {
                    Sn = deviceModel.Sn
                };
            }

            // 更新监控信息
            if (monitorDeviceInfo != null && deviceModel != null)
            {
                // The timestamp and alias are refreshed on every reading, normal or not.
                monitorDeviceInfo.CurrentDateTime = DateTime.Now;
                monitorDeviceInfo.DeviceName = deviceModel.AliasName;
                // 这里index只用来排序
                int index = 1;
                // New entries take the highest Index plus one, not the count plus one. Example:
                // indexes 1 and 3 give 4 for the next new warning.
                if (monitorDeviceInfo.MonitorInfos.Count > 0)
                {
                    index = monitorDeviceInfo.MonitorInfos.Max(r => r.Index) + 1;
                }
                // 则找到当前值
                var monitorInfo = monitorDeviceInfo.MonitorInfos.FirstOrDefault(r => r.WarnInfoType == info.WarnInfoType);

                // 非监控正常才有可能添加到监控信息记录
                if (info.State != StateEnum.Normal)
                {
                    // 如果不存在则添加
                    if (monitorInfo == null)
                    {
                        info.Index = index;
                        if (!monitorDeviceInfo.MonitorInfos.Contains(info))
                        {
                            monitorDeviceInfo.MonitorInfos.Add(info);
                        }
                    }
                    else // 否则就更新
                    {
                        // 赋值index
                        info.Index = monitorInfo.Index;
                        // The replacement keeps the old Index but is appended after the removal,
                        // so it moves to the end of the collection order while its Index stays the
                        // same.
                        if (monitorDeviceInfo.MonitorInfos.Contains(monitorInfo))
                        {
                            monitorDeviceInfo.MonitorInfos.Remove(monitorInfo);
                        }
                        if (!monitorDeviceInfo.MonitorInfos.Contains(info))
                        {
                            monitorDeviceInfo.MonitorInfos.Add(info);
                        }
                    }
                }
                else // 刷新为监控正常了，需要移除
                {
                    // Example: Memory at index 1, Fan at 2 and FPGA at 3. When Fan turns Normal it
                    // is removed, and SetMonitorIndex renumbers Memory to 1 and FPGA to 2. A
                    // Normal reading with no stored entry changes nothing but the timestamp and
                    // name.
                    if (monitorInfo != null)
                    {
                        if (monitorDeviceInfo.MonitorInfos.Contains(monitorInfo))
                        {
                            monitorDeviceInfo.MonitorInfos.Remove(monitorInfo);
                        }
                        // 移除后重新设置Index
                        SetMonitorIndex(monitorDeviceInfo);
                    }
                }
                // 后续处理
                if (monitorDeviceInfo.MonitorInfos.Count > 0)
                {
                    if (!BaseViewModel.MonitorDeviceInfos.Contains(monitorDeviceInfo))
                    {
                        BaseViewModel.MonitorDeviceInfos.Add(monitorDeviceInfo);
                    }
                    // FirstMonitorInfo follows the device that reported most recently, taking the
                    // first entry in that device's collection order.
                    BaseViewModel.FirstMonitorInfo = monitorDeviceInfo.MonitorInfos.FirstOrDefault();
                }
                else
                {
                    if (BaseViewModel.MonitorDeviceInfos.Contains(monitorDeviceInfo))
                    {
                        BaseViewModel.MonitorDeviceInfos.Remove(monitorDeviceInfo);
                    }
                    // FirstMonitorInfo is cleared only when no device has any entry left;
                    // otherwise it keeps its current value.
                    if (!BaseViewModel.MonitorDeviceInfos.SelectMany(x => x.MonitorInfos).Any())
                    {
                        BaseViewModel.FirstMonitorInfo = null;
                    }
                }
            }
        }

        /// <summary>
        /// 将 Online 且 sn 非空的设备映射为 sn 集合，用于判定 OnUpdateDeviceModelList 是否需要重建订阅链路。
        /// </summary>
        private static HashSet<string> GetOnlineLoggedSnSet(IEnumerable<DeviceModel>? devices)
        {
            // Offline devices and devices without a serial number are left out, so they never
            // trigger a rebuild on their own. Ordinal comparison treats serial numbers that differ
            // only in case as distinct, and null input gives an empty set.
            if (devices == null)
                return new HashSet<string>(StringComparer.Ordinal);
            return devices
                .Where(d => d.Status == DeviceStatus.Online && !string.IsNullOrEmpty(d.Sn))
                .Select(d => d.Sn!)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// 修改设备监控传入设备列表
        /// </summary>
        /// <param name="deviceModelList"></param>
        protected override async void OnUpdateDeviceModelList(List<DeviceModel>? deviceModelList)
        {
            // Captured before the first await. OnUnLoad cancels this source, and even if a later
            // OnLoaded replaces it, the loop below still sees the cancellation.
            var lifecycleToken = _lifecycleCts.Token;
            // 假如新的 Online 设备集合 sn 与旧集合完全一致，跳过重建
            var oldSnSet = GetOnlineLoggedSnSet(_deviceModelList);
            var newSnSet = GetOnlineLoggedSnSet(deviceModelList);
            // Example: old online {A, B} and new {B, A, offline C} are equal, so nothing is
            // rebuilt. The stored list and handlers stay, and new DeviceModel instances for the
            // same serial numbers are not adopted.
            if (oldSnSet.SetEquals(newSnSet))
            {
                return;
            }

            // 清空监控信息
            BaseViewModel.FirstAbnormal = null;
            BaseViewModel.SecondAbnormal = null;
            BaseViewModel.FirstMonitorInfo = null;
            BaseViewModel.IsShowThirdAbnormal = false;

            // 先取消所有已订阅功能
            foreach (var deviceModel in _deviceModelList.ToList())
            {
                // Unregistering uses the previous list, which holds only devices that were online
                // when they were added.
                ErrorInfoWebSocketRegistration.UnregisterGroupDeviceCard(deviceModel.Sn, WsHandlerTag);
            }
            // _programs is not cleared, so cached program lists remain for serial numbers that
            // come back.
            _deviceModelList.Clear();
            _selectedPrograms.Clear();
            _websocketSupportBySn.Clear();
            // Set false explicitly, because recomputing from the now empty map would yield true.
            // It stays false, showing "--", when the new list has no online device; otherwise the
            // prechecks below can raise it.
            IsSupportWebsocket = false;

            // 清空监控与节目异常信息
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                // Only these two collections are cleared through the UI dispatcher. The headline
                // fields above are set directly on the calling thread.
                BaseViewModel.MonitorDeviceInfos.Clear();
                BaseViewModel.ProgramAbnormalInfos.Clear();
            }, priority: DispatcherPriority.Normal);

            if (deviceModelList != null && deviceModelList.Count > 0)
            {
                foreach (var deviceModel in deviceModelList)
                {
                    // Only online devices enter _deviceModelList, so later unregister passes cover
                    // only those.
                    if (deviceModel.Status == DeviceStatus.Online)
                    {
                        RefreshWebSocketSupportByPrecheck(deviceModel);
                        _deviceModelList.Add(deviceModel);
                        // The programs are loaded and a selection is made before media_error is
                        // registered, so the first error batch can pass the selection check.
                        await InitProgram(deviceModel);
                        // If OnUnLoad ran during the await, the method stops before adding
                        // handlers that its cleanup has already passed over.
                        if (lifecycleToken.IsCancellationRequested)
                        {
                            NLogHelper.LogWarn(LogModuleType.UI, "[ErrorInfo][Group] 页面已在异步加载期间卸载，中止订阅注册 sn=" + deviceModel.Sn);
                            return;
                        }
                        SupscribeMediaError(deviceModel);
                        SupscribeMediaSuccess(deviceModel);
                        // ws连接
                        InitDeviceSubscribes(deviceModel);
                        InitProgramSubscribes(deviceModel);
                    }
                }
            }
        }

        /// <summary>
        /// Tells the base class which details page this card opens.
        /// </summary>
        protected override GroupMonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return GroupMonitorHomeSettingDetailsViewType.GroupScreenState;
        }

        /// <summary>
        /// 页面卸载时释放相关资源
        /// </summary>
        public override void OnUnLoad()
        {
            // Cancel comes after the base unload and before unregistering. Any load still awaiting
            // InitProgram then returns at its check instead of registering handlers after this
            // cleanup.
            base.OnUnLoad();
            // 先触发生命周期令牌：阻断 OnUpdateDeviceModelList 中异步续体继续注册订阅
            _lifecycleCts.Cancel();
            // 取消所有已订阅功能
            foreach (var deviceModel in _deviceModelList.ToList())
            {
                ErrorInfoWebSocketRegistration.UnregisterGroupDeviceCard(deviceModel.Sn, WsHandlerTag);
            }
            // Clearing the list makes the next OnUpdateDeviceModelList see an empty old set, so
            // any non-empty online set is rebuilt after re-entry. Selections, support flags and
            // cached programs are kept.
            _deviceModelList.Clear();
        }

        protected override void OnMoreClickAction(object obj)
        {
            // Navigation goes through the selected-group router only if one exists, passing
            // isGroup true and index 1. A null router means the click does nothing.
            RouterManager.Instance.ScreenSelectedGroupRouter?.NavigateTo(ScreenSelectedGroupRouterName.MonitorControlHomeGroupSettingDetails, new Dictionary<string, object>()
            {
                {
                    "isGroup",true
                },
                {"index",1}
            });
        }
    }
}
