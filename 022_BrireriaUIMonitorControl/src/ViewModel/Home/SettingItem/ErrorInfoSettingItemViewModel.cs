/*
 * Drives the error-info card for one monitored device. It loads the device's program list,
 * subscribes to that device's WebSocket topics, and turns incoming hardware and program-media
 * reports into the display state held on BaseViewModel and CurrentMonitorDeviceInfo.
 * OnUpdateDeviceModel and LanguageChanged follow the same sequence: unregister the handlers tagged
 * WsHandlerTag, reset the display state, await InitProgram, then register the media, device and
 * play-event handlers, but only if _lifecycleCts was not cancelled meanwhile. Hardware topics feed
 * AddOrUpdate, while media_error and media_success rebuild or prune the program abnormality lists
 * that SetIconInfo summarises. Any parsed message marks the device as WebSocket-capable, which
 * changes the empty-state text; OnUnLoad cancels the lifecycle token and removes the handlers.
 */
using BLL.Program;
using Newtonsoft.Json;
using Brireria.Base.FrameRouter.Service;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Device;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Core.Device.WebSocketChannel.Model.Sending;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Common.Component;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Network.WebSocket;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    /// <summary>
    /// Error-info card bound to the single device in DeviceMode. The handlers it registers capture
    /// this instance and write into its BaseViewModel, so they are unregistered before the device
    /// changes and when the card unloads.
    /// </summary>
    public class ErrorInfoSettingItemViewModel : AbsSettingItemViewModel
    {
        /// <summary>
        /// Tag passed with every RegisterTopicHandler call here and to UnregisterSingleDeviceCard,
        /// so this card's handlers are removed by serial number plus this tag.
        /// </summary>
        private const string WsHandlerTag = nameof(ErrorInfoSettingItemViewModel);
        /// <summary>
        /// The constructor overwrites this initial value: IsSupportWebsocket starts false, so
        /// UpdateNoRecordDisplayText sets "--" until support is known.
        /// </summary>
        private string _noRecordDisplayText = ResourceDictionaryManager.GetResource("MonitoringErrorTip");
        /// <summary>
        /// Serialises InitProgram callbacks that clear and refill Programs.
        /// </summary>
        private readonly object _initProgramLockObj = new object();
        /// <summary>
        /// Shared by the media_error and media_success handlers so that a full rebuild and a
        /// removal of abnormality entries never interleave.
        /// </summary>
        private readonly object _errorLockObj = new object();
        /// <summary>
        /// Cancelled in OnUnLoad. Async loads capture its token before awaiting and skip
        /// subscribing if it was cancelled. OnLoaded replaces it once cancelled, because a
        /// cancelled source cannot be reset.
        /// </summary>
        private CancellationTokenSource _lifecycleCts = new CancellationTokenSource();

        private bool _isSupportWebsocket;
        /// <summary>
        /// Device whose serial number keys every subscription here; set by OnUpdateDeviceModel and
        /// set to null on unload.
        /// </summary>
        public DeviceModel DeviceMode { get; set; }

        /// <summary>
        /// Starts from the device config precheck and is forced to true by
        /// MarkWebSocketSupportedByEvidence; a changed value refreshes NoRecordDisplayText.
        /// </summary>
        public bool IsSupportWebsocket
        {
            get => _isSupportWebsocket;
            set
            {
                if (SetProperty(ref _isSupportWebsocket, value))
                {
                    UpdateNoRecordDisplayText();
                }
            }
        }
        public string NoRecordDisplayText
        {
            get => _noRecordDisplayText;
            set => SetProperty(ref _noRecordDisplayText, value);
        }
        /// <summary>
        /// Holds everything the card displays: abnormality lists, summary slots, selected program
        /// and the monitor device list. Registered handlers read this property on each message, so
        /// a replaced instance receives later updates.
        /// </summary>
        private ErrorInfoViewModelBase _baseViewModel = new ErrorInfoViewModelBase();
        public ErrorInfoViewModelBase BaseViewModel
        {
            get => _baseViewModel;
            set
            {
                _baseViewModel = value;
                RaisePropertyChanged();
            }
        }


        /// <summary>
        /// Hardware warning set maintained by AddOrUpdate; replaced with an empty instance on every
        /// reset, which also restarts its indexes at 1.
        /// </summary>
        private MonitorDeviceInfo _currentMonitorDeviceInfo = new MonitorDeviceInfo();
        public MonitorDeviceInfo CurrentMonitorDeviceInfo
        {
            get => _currentMonitorDeviceInfo;
            set => SetProperty(ref _currentMonitorDeviceInfo, value);
        }

        /// <summary>
        /// Program list rebuilt by InitProgram; the setter raises change notification only when the
        /// whole collection is replaced.
        /// </summary>
        private ObservableCollection<ProgramMode> _programs = new ObservableCollection<ProgramMode>();
        public ObservableCollection<ProgramMode> Programs
        {
            get => _programs;
            set
            {
                _programs = value;
                RaisePropertyChanged();
            }
        }


        public Action VideoSourceChanged { get; set; }

        public ErrorInfoSettingItemViewModel()
        {
            UpdateNoRecordDisplayText();
        }

        /// <summary>
        /// Removing before adding keeps at most one LanguageChanged subscription even if this is
        /// called repeatedly, since removing a handler that is not attached has no effect.
        /// </summary>
        public void AttachLanguageHandler()
        {
            Config.CommonAppConfig.AppLanguageChanged -= LanguageChanged;
            Config.CommonAppConfig.AppLanguageChanged += LanguageChanged;

        }

        /// <summary>
        /// Pairs with AttachLanguageHandler; the card stays subscribed to the global language event
        /// until this is called.
        /// </summary>
        public void DetachLanguageHandler()
        {
            Config.CommonAppConfig.AppLanguageChanged -= LanguageChanged;
        }

        /// <summary>
        /// A source cancelled by an earlier OnUnLoad is replaced, so loads started after the page
        /// is shown again are not treated as abandoned.
        /// </summary>
        public override void OnLoaded()
        {
            if (_lifecycleCts.IsCancellationRequested)
            {
                _lifecycleCts = new CancellationTokenSource();
            }

            base.OnLoaded();
        }

        /// <summary>
        /// Rebuilds the card after a language switch so that localized strings are fetched again.
        /// It resets the display state, re-reads the WebSocket precheck, reloads programs and
        /// re-registers handlers for the current DeviceMode. Unlike OnUpdateDeviceModel, it does
        /// not check the device status before loading.
        /// </summary>
        private async void LanguageChanged(object sender, Config.LanguageType e)
        {
            // Captured before the await, so an unload during InitProgram is still detected even if
            // OnLoaded has created a new source since then.
            var lifecycleToken = _lifecycleCts.Token;
            RefreshWebSocketSupportByPrecheck();
            UpdateNoRecordDisplayText();
            BaseViewModel.FirstAbnormal = null;
            BaseViewModel.SecondAbnormal = null;
            BaseViewModel.FirstMonitorInfo = null;
            BaseViewModel.IsShowThirdAbnormal = false;
            CurrentMonitorDeviceInfo = new MonitorDeviceInfo();
            // Bound collections are cleared through the UI dispatcher, while the scalar summary
            // fields above are reset directly.
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                BaseViewModel.MonitorDeviceInfos.Clear();
                BaseViewModel.ProgramAbnormalInfos.Clear();
                BaseViewModel.ProgramAbnormals.Clear();
            });
            //必须放到前面，主设备会走这里，放到后面会覆盖订阅
            ErrorInfoWebSocketRegistration.UnregisterSingleDeviceCard(DeviceMode?.Sn, WsHandlerTag);
            // The boolean result is not checked: handlers are registered whether or not the
            // program list loaded, and the register methods return early when there is no serial
            // number.
            await InitProgram();
            if (lifecycleToken.IsCancellationRequested)
            {
                NLogHelper.LogWarn(LogModuleType.MonitorControl,
                    $"[ErrorInfo][Single] 页面已在语言切换重载期间卸载，中止订阅注册 sn={DeviceMode?.Sn}");
                return;
            }
            // Registration order matches OnUpdateDeviceModel: media error and media success, then
            // hardware topics, then play events.
            SupscribeMediaError();
            SupscribeMediaSuccess();
            InitDeviceSubscribes();
            InitProgramSubscribes();


        }

        /// <summary>
        /// Switches the card to a new device. The old DeviceMode's serial is unregistered before
        /// DeviceMode is replaced. Swapping those two steps would unregister the new device and
        /// leave the old device's handlers writing into this card.
        /// </summary>
        protected override async void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            var lifecycleToken = _lifecycleCts.Token;
            // The incoming model is passed because DeviceMode still refers to the old device at
            // this point.
            RefreshWebSocketSupportByPrecheck(deviceModel);
            ErrorInfoWebSocketRegistration.UnregisterSingleDeviceCard(DeviceMode?.Sn, WsHandlerTag);
            BaseViewModel.FirstAbnormal = null;
            BaseViewModel.SecondAbnormal = null;
            BaseViewModel.FirstMonitorInfo = null;
            BaseViewModel.IsShowThirdAbnormal = false;
            CurrentMonitorDeviceInfo = new MonitorDeviceInfo();
            DeviceMode = deviceModel;
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                BaseViewModel.MonitorDeviceInfos.Clear();
                BaseViewModel.ProgramAbnormalInfos.Clear();
                BaseViewModel.ProgramAbnormals.Clear();
            });

            // An offline device has its state cleared but gets no program load and no
            // subscriptions, so the card stays empty until a later update reports it online.
            if (deviceModel.Status == DeviceStatus.Online)
            {
                await InitProgram();
                if (lifecycleToken.IsCancellationRequested)
                {
                    NLogHelper.LogWarn(LogModuleType.MonitorControl,
                        $"[ErrorInfo][Single] 页面已在异步加载期间卸载，中止订阅注册 sn={deviceModel.Sn}");
                    return;
                }
                SupscribeMediaError();
                SupscribeMediaSuccess();
                InitDeviceSubscribes();
                //主设备停止运行否则不会触发
                InitProgramSubscribes();
            }
        }

        /// <summary>
        /// Reads the configured WebSocket capability of the given model, or of DeviceMode when none
        /// is passed. Any null link in the config chain counts as unsupported.
        /// </summary>
        private void RefreshWebSocketSupportByPrecheck(DeviceModel deviceModel = null)
        {
            var model = deviceModel ?? DeviceMode;
            IsSupportWebsocket = model?.SFConfig?.ConfigInfo?.IsSupportWebsocket ?? false;
        }

        /// <summary>
        /// Called by each handler once a payload deserialises with data. A device whose config says
        /// unsupported is therefore upgraded as soon as it actually sends messages. The flag is
        /// never set back to false here.
        /// </summary>
        private void MarkWebSocketSupportedByEvidence()
        {
            if (!IsSupportWebsocket)
            {
                IsSupportWebsocket = true;
            }
        }

        /// <summary>
        /// Shows the localized monitoring tip when WebSocket is supported, and a plain dash
        /// otherwise.
        /// </summary>
        private void UpdateNoRecordDisplayText()
        {
            NoRecordDisplayText = IsSupportWebsocket
                ? ResourceDictionaryManager.GetResource("MonitoringErrorTip")
                : "--";
        }

        /// <summary>
        /// 节目
        /// </summary>
        public void InitProgramSubscribes()
        {
            // Without a serial number, no handler is registered.
            var sn = DeviceMode?.Sn;
            if (string.IsNullOrEmpty(sn)) return;

            // The play-event handler is async because an unknown program id triggers a list
            // refresh and a reload.
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.player_play_event, false,
                async (
                    topic, sn, data) =>
                {
                    // Each handler re-checks the topic name before parsing, so a callback for any
                    // other topic is ignored.
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.player_play_event.ToString())
                    {
                        var act = iJsonConvert.DeserializeObject<WSMessage<WSPlayEvent>>(Encoding.UTF8.GetString(data.Span));
                        NLogHelper.LogDebug($"收到消息:{act}");
                        // A null message or null data field leaves the support flag and the
                        // display untouched.
                        var tData = act?.data;
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息play_event:" + iJsonConvert.SerializeObject(tData, Formatting.Indented));

                            // PlayType 2 drops the selection and all program abnormalities, 0 and
                            // 1 select the program by Id, and any other value is ignored.
                            if (tData.PlayType == 2)
                            {
                                BaseViewModel.SelectProgrom = null;
                                ClearErrorInfo();
                            }
                            else if (tData.PlayType == 0 || tData.PlayType == 1)
                            {
                                // Every program is deselected before the lookup.
                                foreach (var item in Programs)
                                {
                                    item.IsSelected = false;
                                }
                                var program = Programs.FirstOrDefault(r => r.Id == tData.Id);
                                // A program Id missing from Programs means the list is stale. For
                                // an online device the manager's list is refreshed, then errors
                                // are cleared, and InitProgram reloads Programs and chooses a
                                // selection itself.
                                if (program == null)
                                {
                                    if (DeviceMode?.Status == DeviceStatus.Online)
                                    {
                                        await NormalSingleton<DeviceProgramManager>.Instance.UpdateDeviceProgramList(
                                            DeviceMode);
                                    }
                                    ClearErrorInfo();
                                    await InitProgram();
                                    return;
                                }

                                // Errors are cleared only when the selection actually changes, so
                                // repeated events for the current program keep its abnormality
                                // list.
                                if (BaseViewModel.SelectProgrom?.Id != program.Id)
                                {
                                    BaseViewModel.SelectProgrom = program;
                                    ClearErrorInfo();
                                }
                            }
                        }
                    }
                }, WsHandlerTag);
        }

        /// <summary>
        /// Resets the program abnormality lists and summary slots. It leaves the hardware
        /// MonitorInfos and the selected program untouched.
        /// </summary>
        public void ClearErrorInfo()
        {
            BaseViewModel.ProgramAbnormals.Clear();
            BaseViewModel.ProgramAbnormalInfos.Clear();
            BaseViewModel.FirstAbnormal = null;
            BaseViewModel.SecondAbnormal = null;
            BaseViewModel.IsShowThirdAbnormal = false;
        }
        /// <summary>
        /// 设备状态
        /// </summary>
        public void InitDeviceSubscribes()
        {
            var sn = DeviceMode?.Sn;
            if (string.IsNullOrEmpty(sn)) return;
            //FPGA状态异常
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.Hardware_FpGAState, true,
                (
                    topic, sn, data) =>
                {
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.Hardware_FpGAState.ToString())
                    {
                        var act = iJsonConvert.DeserializeObject<WSMessage<WSFpgaState>>(Encoding.UTF8.GetString(data.Span));
                        NLogHelper.LogDebug("收到消息:" + act.ToString());
                        var tData = act.GetData();
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息:" + tData.ToString());
                            // An FPGA state of true maps to Normal and false maps to Error; a
                            // Normal report removes any existing FPGA entry in AddOrUpdate.
                            var ss = new MonitorInfo
                            {
                                WarnInfoType = WarnInfoEnum.FPGA_Load_Status_On_SendingCard,
                                State = tData.State ? StateEnum.Normal : StateEnum.Error,
                                Value = string.Empty,
                            };
                            AddOrUpdate(ss);
                        }
                    }
                }, WsHandlerTag);


            //系统内存
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.monitor_memory_info, true,
                (
                    topic, sn, data) =>
                {
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.monitor_memory_info.ToString())
                    {
                        // Parsing and the rate calculation are wrapped, so a bad memory payload is
                        // logged instead of escaping the handler.
                        try
                        {
                            var json = Encoding.UTF8.GetString(data.ToArray());
                            NLogHelper.LogDebug("收到消息:" + json);
                            var act = iJsonConvert.DeserializeObject<WSMessage<WSMemoryInfo>>(Encoding.UTF8.GetString(data.Span));
                            NLogHelper.LogDebug("收到消息:" + act?.ToString());
                            var tData = act?.GetData();
                            if (tData != null)
                            {
                                MarkWebSocketSupportedByEvidence();
                                NLogHelper.LogDebug("收到消息:" + tData.ToString());
                                // Usage is 100 minus the available share. For example, 2048
                                // available of 8192 total gives 2048*100/8192 = 25, so 75 is
                                // shown. Only values above 95 count as an error.
                                var memUseRate = 100 - tData.MemoryUsage.AvailableMemory * 100 / tData.MemoryUsage.TotalMemory;
                                var ss = new MonitorInfo
                                {
                                    Value = $"{memUseRate}",
                                    WarnInfoType = WarnInfoEnum.Memory,
                                    Unit = "%",
                                    State = memUseRate > 95 ? StateEnum.Error : StateEnum.Normal,
                                };
                                AddOrUpdate(ss);
                            }
                        }
                        catch (Exception ex)
                        {
                            NLogHelper.LogError("订阅主题monitor_memory_info异常", ex);
                        }
                    }
                }, WsHandlerTag);

            //CPU芯片温度异常
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.monitor_cpu_temperature, true,
                (
                    topic, sn, data) =>
                {
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.monitor_cpu_temperature.ToString())
                    {
                        var act = iJsonConvert.DeserializeObject<WSMessage<WsCpuTemperature>>(Encoding.UTF8.GetString(data.Span));

                        NLogHelper.LogDebug($"收到消息:{act}");

                        var tData = act?.data;
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息:monitor_cpu_temperature" + iJsonConvert.SerializeObject(tData, Formatting.Indented));
                            var ss = new MonitorInfo
                            {
                                Value = $"{tData.Value}",
                                WarnInfoType = WarnInfoEnum.CPUChipTemp,
                                Unit = "℃",
                                State = StateEnum.Normal
                            };

                            // The Range supplies the limits. Above Range.Last is HightError, below
                            // Range.First is LowerError, and anything from First to Last stays
                            // Normal; a value of 90 with First 0 and Last 85 gives HightError.
                            if (tData.Value > tData.Range.Last)
                            {
                                ss.State = StateEnum.HightError;
                            }
                            else if (tData.Value < tData.Range.First)
                            {
                                ss.State = StateEnum.LowerError;
                            }
                            AddOrUpdate(ss);
                        }
                    }
                }, WsHandlerTag);

            //主板温度异常
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.monitor_board_temperature, true,
                (
                    topic, sn, data) =>
                {
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.monitor_board_temperature.ToString())
                    {
                        // Board temperature reuses the CPU temperature payload type and the same
                        // rule against Range.
                        var act = iJsonConvert.DeserializeObject<WSMessage<WsCpuTemperature>>(Encoding.UTF8.GetString(data.ToArray()));

                        NLogHelper.LogDebug($"收到消息:{act}");

                        var tData = act?.data;
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息monitor_board_temperature:" + iJsonConvert.SerializeObject(tData, Formatting.Indented));
                            var ss = new MonitorInfo
                            {
                                Value = $"{tData.Value}",
                                WarnInfoType = WarnInfoEnum.MainboardTemp,
                                Unit = "℃",
                                State = StateEnum.Normal
                            };

                            if (tData.Value > tData.Range.Last)
                            {
                                ss.State = StateEnum.HightError;
                            }
                            else if (tData.Value < tData.Range.First)
                            {
                                ss.State = StateEnum.LowerError;
                            }

                            AddOrUpdate(ss);
                        }
                    }
                }, WsHandlerTag);

            //网线连接异常
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.device_out_port_net, true,
                (
                    topic, sn, data) =>
                {
                    // msg collects the labels of abnormal ports and stays null when no port is
                    // abnormal.
                    string msg = null;
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.device_out_port_net.ToString())
                    {
                        var act = iJsonConvert.DeserializeObject<WSMessage<List<PortInfo>>>(Encoding.UTF8.GetString(data.Span));

                        NLogHelper.LogDebug($"收到消息:{act}");

                        var tData = act?.data;
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息devive_out_port_net:" + iJsonConvert.SerializeObject(tData, Formatting.Indented));
                            // An empty port list changes nothing. A non-empty list with no
                            // abnormal port sends a Normal entry that clears this warning.
                            if (tData.Count > 0)
                            {
                                foreach (var item in tData)
                                {
                                    if (item.IsAbnormality == true)
                                    {
                                        // Ports are shown one-based with a trailing separator:
                                        // abnormal ports at Index 0 and 2 build "P1、P3、", and the
                                        // last character is cut off below to give "P1、P3".
                                        msg += $"P{item.Index + 1}";
                                        msg += "、";
                                    }
                                }

                                if (msg != null && !string.IsNullOrWhiteSpace(msg))
                                {
                                    msg = msg.Substring(0, msg.Length - 1);

                                    var ss = new MonitorInfo
                                    {
                                        Value = msg,
                                        WarnInfoType = WarnInfoEnum.NetworkCableDisconnect,
                                        Unit = "",
                                        State = StateEnum.Warn
                                    };
                                    AddOrUpdate(ss);
                                }
                                else
                                {
                                    var ss = new MonitorInfo
                                    {
                                        WarnInfoType = WarnInfoEnum.NetworkCableDisconnect,
                                        Unit = "",
                                        State = StateEnum.Normal
                                    };
                                    AddOrUpdate(ss);
                                }


                            }

                        }
                    }
                }, WsHandlerTag);


            //风扇转速异常
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.monitor_fan_speed, true,
                (
                    topic, sn, data) =>
                {
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.monitor_fan_speed.ToString())
                    {
                        var act = iJsonConvert.DeserializeObject<WSMessage<WSFanSpeed>>(Encoding.UTF8.GetString(data.Span));

                        NLogHelper.LogDebug($"收到消息:{act}");

                        var tData = act?.data;

                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息monitor_fan_speed:" + iJsonConvert.SerializeObject(tData, Formatting.Indented));
                            // Fan state comes straight from the device's IsAbnormality flag; the
                            // speed is used only as the display value.
                            var ss = new MonitorInfo
                            {
                                Value = $"{tData.Value}",
                                WarnInfoType = WarnInfoEnum.ChassisFan,
                                Unit = "r/m",
                                State = tData.IsAbnormality ? StateEnum.Error : StateEnum.Normal
                            };

                            AddOrUpdate(ss);
                        }
                    }
                }, WsHandlerTag);
        }
        /// <summary>
        /// 针对设备索引重置
        /// </summary>
        private void SetMonitorIndex()
        {
            // Renumbers the remaining warnings 1, 2, 3… in collection order after a removal, so
            // indexes have no gaps; it iterates a ToList copy of the collection.
            int first = 1;
            CurrentMonitorDeviceInfo?.MonitorInfos.ToList().ForEach(r =>
            {
                r.Index = first++;
            });
        }

        /// <summary>
        /// Turns the callback-based GetDeviceProgramList into an awaitable result. It returns true
        /// once Programs is rebuilt, and false when DeviceMode is null, the response belongs to
        /// another device, the code is non-zero, or no program data arrives.
        /// </summary>
        public async Task<bool> InitProgram()
        {
            if (DeviceMode == null) return false;
            // Programs is replaced with an empty collection before the request, so the list is
            // empty while loading and after any failure.
            Programs = new ObservableCollection<ProgramMode>();
            // 使用 TaskCompletionSource 来等待异步回调完成
            var tcs = new TaskCompletionSource<bool>();

            NormalSingleton<DeviceProgramManager>.Instance.GetDeviceProgramList(result =>
            {
                // A response whose Sn differs from the current DeviceMode belongs to a device the
                // card has since left, so it is discarded. If DeviceMode became null in the
                // meantime, this check is skipped and the response is applied.
                if (DeviceMode != null && result.Sn != DeviceMode.Sn)
                {

                    tcs.TrySetResult(false);
                    return;
                }

                if (result.Code == 0)
                {
                    lock (_initProgramLockObj)
                    {
                        if (Programs.Count > 0)
                        {
                            Programs.Clear();
                        }
                        // Null program data yields false and leaves Programs empty, since it was
                        // cleared just above.
                        var data = result?.Data?.programInfos;
                        if (data == null)
                        {
                            tcs.TrySetResult(false);
                            return;
                        }
                        foreach (var item in data)
                        {
                            var mItem = new ProgramMode();
                            if (item.programBaseInfo != null)
                            {
                                mItem.Duration = item.programBaseInfo.duration;
                                mItem.IsSchedule = item.programBaseInfo.isSchedule;
                            }
                            mItem.ProgramName = item.name;

                            // A statusCode of 1 marks the program as both selected and playing;
                            // the raw code is kept as well.
                            mItem.IsSelected = item.statusCode == 1;
                            mItem.IsPlaying = item.statusCode == 1;
                            mItem.StatusCode = item.statusCode;
                            mItem.identifier = item.identifier;
                            mItem.Id = item.id;

                            Programs.Add(mItem);
                        }

                        // The playing program becomes the selection, falling back to the first
                        // program. An empty list leaves SelectProgrom as it was.
                        if (Programs.Count > 0)
                        {
                            var playItem = Programs.FirstOrDefault(r => r.IsPlaying);
                            if (playItem == null)
                            {
                                BaseViewModel.SelectProgrom = Programs[0];
                            }
                            else
                            {
                                BaseViewModel.SelectProgrom = playItem;
                            }
                        }

                        tcs.TrySetResult(true);
                    }

                }
                else
                {
                    tcs.SetResult(false);
                }
            }, DeviceMode, NormalSingleton<DeviceProgramManager>.Instance.GetCompleteParamInfoReq);
            // 等待异步回调完成
            return await tcs.Task;
        }

        /// <summary>
        /// Handles media_success reports, which remove recovered items from the abnormality lists
        /// instead of rebuilding them.
        /// </summary>
        private void SupscribeMediaSuccess()
        {

            var sn = DeviceMode?.Sn;
            if (string.IsNullOrEmpty(sn)) return;
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.media_success, true,
                    (topic, toipSn, data) =>
                    {
                        if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.media_success.ToString())
                        {
                            var act = iJsonConvert.DeserializeObject<WSMessage<List<WSWidgetErrInfo>>>(Encoding.UTF8.GetString(data.Span));
                            NLogHelper.LogDebug($"收到消息:{act}");
                            var tData = act?.data;
                            if (tData != null)
                            {
                                MarkWebSocketSupportedByEvidence();
                                NLogHelper.LogDebug("收到消息media_success:" + iJsonConvert.SerializeObject(tData, Formatting.Indented));

                                // An empty report is logged and ignored, leaving the lists and
                                // summary slots unchanged.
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
                                            // Items are matched by MediaId plus the mapped media
                                            // type. An ErrType the mapper does not know is logged
                                            // and skipped.
                                            if (!ProgramAbnormalMediaTypeMapper.TryMap(item.ErrType, out var mediaType))
                                            {
                                                NLogHelper.LogWarn($"media_success收到未知节目类型，type={item.ErrType}，mediaId={item.MediaId}");
                                                continue;
                                            }

                                            // The flat list loses only its first match, while
                                            // RemoveAll below drops every match from the group.
                                            var single = BaseViewModel.ProgramAbnormals.FirstOrDefault(x =>
                                                x.MediaId == item.MediaId && x.MediaType == mediaType);
                                            if (single != null)
                                            {
                                                BaseViewModel.ProgramAbnormals.Remove(single);
                                            }

                                            // media_error adds at most one group, so pruning the
                                            // first group covers all groups; an emptied group
                                            // clears the group list.
                                            var group = BaseViewModel.ProgramAbnormalInfos.FirstOrDefault();
                                            if (group != null)
                                            {
                                                group.ProgramAbnormalModes.RemoveAll(x =>
                                                    x.MediaId == item.MediaId && x.MediaType == mediaType);
                                                if (group.ProgramAbnormalModes.Count == 0)
                                                {
                                                    // 当前页面仅维护当前节目的异常分组
                                                    BaseViewModel.ProgramAbnormalInfos.Clear();
                                                }
                                            }
                                        }

                                        // Summary slots are recomputed after all items are
                                        // processed, even when nothing matched.
                                        SetIconInfo();


                                    }
                                    catch (Exception ex)
                                    {
                                        NLogHelper.LogError("SupscribeMediaSuccess处理错误", ex);
                                    }
                                }
                            }
                        }
                    }, WsHandlerTag);
        }

        /// <summary>
        /// Handles media_error reports, which replace the whole abnormality state for the selected
        /// program with the reported list.
        /// </summary>
        private void SupscribeMediaError()
        {

            var sn = DeviceMode?.Sn;
            if (string.IsNullOrEmpty(sn)) return;
            WebSocketManager.Instance.RegisterTopicHandler(sn, Core.Device.WebSocketChannel.Model.MessageTopic.media_error, true,
                (topic, toipSn, data) =>
                {
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.media_error.ToString())
                    {
                        var act = iJsonConvert.DeserializeObject<WSMessage<List<WSWidgetErrInfo>>>(Encoding.UTF8.GetString(data.Span));
                        NLogHelper.LogDebug($"收到消息:{act}");
                        var tData = act?.data;
                        if (tData != null)
                        {
                            MarkWebSocketSupportedByEvidence();
                            NLogHelper.LogDebug("收到消息media_error:" + iJsonConvert.SerializeObject(tData, Formatting.Indented));

                            if (tData.Count == 0)
                            {
                                NLogHelper.LogInfo("websocket 节目异常上报数据长度为0");
                                return;
                            }

                            //无法匹配节目id可能是切换了主设备
                            if (BaseViewModel.SelectProgrom == null) { return; }
                            // Only the first item's ProgramId is compared, and a report for any
                            // program other than the selection is ignored.
                            if (BaseViewModel.SelectProgrom.Id != tData[0].ProgramId)
                            {
                                return;
                            }

                            // index numbers the entries 1..n in report order.
                            int index = 0;
                            lock (_errorLockObj)
                            {
                                try
                                {
                                    // Both lists are cleared first, so each report is a full
                                    // snapshot rather than an addition.
                                    BaseViewModel.ProgramAbnormals.Clear();
                                    BaseViewModel.ProgramAbnormalInfos.Clear();
                                    var selectPro = Programs.FirstOrDefault(x => x.Id == tData.FirstOrDefault()?.ProgramId);
                                    var info = new ProgramAbnormalInfo
                                    {
                                        ProgramName = selectPro?.ProgramName,
                                    };
                                    if (DeviceMode != null)
                                    {
                                        info.DeviceName = DeviceMode.AliasName;
                                    }

                                    foreach (var item in tData)
                                    {
                                        index++;
                                        //一个节目内容可能存在多个异常
                                        var model = new ProgramAbnormalMode
                                        {
                                            Number = index,
                                            PageName = item.PageName,
                                            State = item.ErrorCode,
                                            ErrorCode = item.ErrorCode,
                                            PageId = item.PageId,
                                            MediaId = item.MediaId,
                                            Sn = DeviceMode?.Sn ?? string.Empty
                                        };

                                        // The same model instance goes into both the flat list and
                                        // the group, so media_success can remove it from either by
                                        // MediaId and MediaType.
                                        BaseViewModel.ProgramAbnormals.Add(model);
                                        info.ProgramAbnormalModes.Add(model);
                                        // ErrorCode sets the localized detail text, the media type
                                        // used for matching in media_success, and the type label.
                                        // Codes outside 0 to 17 leave all three fields unset.
                                        switch (item.ErrorCode)
                                        {
                                            case 0: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo0"); model.MediaType = MediaTypeEnum.HDMI_IN; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_HDMIIN"); break;//hdmi输出分辨率低于6k/50或HDMI输出图片宽高小于屏幕宽高
                                            case 1: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo1"); model.MediaType = MediaTypeEnum.BIG_DATA; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase"); break;//数字标牌节目内容已失效
                                            case 2: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo2"); model.MediaType = MediaTypeEnum.BIG_DATA; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase"); break;//iLed节目内容已失效
                                            case 3: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo3"); model.MediaType = MediaTypeEnum.STREAM_VIDEO; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO"); break;//推流视频组件中的RTSP流地址不正确
                                            case 4: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo4"); model.MediaType = MediaTypeEnum.STREAM_VIDEO; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO"); break;//推流视频组件中无视频素材
                                            case 5: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo5"); model.MediaType = MediaTypeEnum.STREAM_VIDEO; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO"); break;//推流视频组件下载的视频文件已失效
                                            case 6: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo6"); model.MediaType = MediaTypeEnum.HTML; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html"); break;//网页组件中的关注网页地址已失效
                                            case 7: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo7"); model.MediaType = MediaTypeEnum.HTML; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html"); break;//网页组件文件下载的zip文件已失效
                                            case 8: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo8"); model.MediaType = MediaTypeEnum.HTML; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html"); break;//Web组件中的页面路径不存在资源
                                            case 9: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo9"); model.MediaType = MediaTypeEnum.WEATHER; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_weather"); break;//天气组件中的天气源不正确或者与该设备适用的天气源不匹配
                                            case 10: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo10"); model.MediaType = MediaTypeEnum.WEATHER; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_weather"); break;//天气组件没有选择正确城市
                                            case 11: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo11"); model.MediaType = MediaTypeEnum.VIDEO; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_RT_MEDIA"); break;//图片视频组件中的图片视频文件已失效
                                            case 12: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo12"); model.MediaType = MediaTypeEnum.BIG_DATA; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase"); break;//表格数字标牌文件已失效
                                            case 13: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo13"); model.MediaType = MediaTypeEnum.BIG_DATA; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_DataBase"); break;//表格iled文件已失效
                                            case 14: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo14"); model.MediaType = MediaTypeEnum.STREAM_VIDEO; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_STREAM_VIDEO"); break;//推流rtmp视频问题，视频不可播放，解决办法，检查视频是否正常可以播放
                                            case 15: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo15"); model.MediaType = MediaTypeEnum.HTML; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_Html"); break;//网页打包服务器加载失败
                                            case 16: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo16"); model.MediaType = MediaTypeEnum.RSS; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_RSS"); break;//资讯rss地址不可达
                                            case 17: model.AbnormalDetailStr = ResourceDictionaryManager.GetResource("Monitor_Widget_ErrorInfo17"); model.MediaType = MediaTypeEnum.RSS; model.AbnormalTypeStr = ResourceDictionaryManager.GetResource("PlayList_Edit_RSS"); break;//资讯rss内容为空
                                        }
                                    }
                                    if (info.ProgramAbnormalModes.Count > 0)
                                    {
                                        BaseViewModel.ProgramAbnormalInfos.Add(info);
                                    }

                                    SetIconInfo();
                                }
                                catch (Exception ex)
                                {
                                    NLogHelper.LogError("SupscribeMediaError处理错误", ex);
                                }
                            }

                        }
                    }
                }, WsHandlerTag);

        }

        /// <summary>
        /// Fills the summary slots: with 0 entries nothing is shown; with 1 or 2 they fill the
        /// first and second slots; with 3 or more the first two are shown and IsShowThirdAbnormal
        /// is set. For example, 5 abnormalities show entries 0 and 1 plus the third indicator.
        /// </summary>
        private void SetIconInfo()
        {
            if (BaseViewModel.ProgramAbnormals.Count == 1)
            {
                BaseViewModel.FirstAbnormal = BaseViewModel.ProgramAbnormals[0];
                BaseViewModel.SecondAbnormal = null;
                BaseViewModel.IsShowThirdAbnormal = false;
            }
            else if (BaseViewModel.ProgramAbnormals.Count == 2)
            {
                BaseViewModel.FirstAbnormal = BaseViewModel.ProgramAbnormals[0];
                BaseViewModel.SecondAbnormal = BaseViewModel.ProgramAbnormals[1];
                BaseViewModel.IsShowThirdAbnormal = false;
            }
            else if (BaseViewModel.ProgramAbnormals.Count >= 3)
            {
                BaseViewModel.FirstAbnormal = BaseViewModel.ProgramAbnormals[0];
                BaseViewModel.SecondAbnormal = BaseViewModel.ProgramAbnormals[1];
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
        /// Keeps at most one MonitorInfo per WarnInfoType, and only while it is not Normal. The
        /// timestamp and device name are refreshed on every report, including normal ones.
        /// </summary>
        private void AddOrUpdate(MonitorInfo info)
        {
            // Nothing happens without a device, for example after OnUnLoad has set DeviceMode to
            // null.
            if (CurrentMonitorDeviceInfo != null && DeviceMode != null)
            {
                CurrentMonitorDeviceInfo.CurrentDateTime = DateTime.Now;
                CurrentMonitorDeviceInfo.DeviceName = DeviceMode.AliasName;

                // mm is the next index, one past the largest existing Index or 1 for an empty
                // list; with indexes 1 and 2, a new warning gets 3.
                var mm = 1;
                if (CurrentMonitorDeviceInfo.MonitorInfos.Count > 0)
                {
                    mm = CurrentMonitorDeviceInfo.MonitorInfos.Max(r => r.Index) + 1;
                }

                var single = CurrentMonitorDeviceInfo.MonitorInfos.FirstOrDefault(r => r.WarnInfoType == info.WarnInfoType);
                if (info.State != StateEnum.Normal)
                {
                    if (single == null)
                    {
                        info.Index = mm;
                        CurrentMonitorDeviceInfo.MonitorInfos.Add(info);
                    }
                    else
                    {
                        // An updated warning keeps its old index but is re-added at the end of the
                        // collection.
                        info.Index = single.Index;

                        CurrentMonitorDeviceInfo.MonitorInfos.Remove(single);
                        CurrentMonitorDeviceInfo.MonitorInfos.Add(info);
                    }
                }
                else
                {
                    // A Normal report removes the existing entry and renumbers the rest; a Normal
                    // report for a type not present changes nothing.
                    if (single != null)
                    {
                        CurrentMonitorDeviceInfo.MonitorInfos.Remove(single);
                        SetMonitorIndex();
                    }
                }
                // The first remaining warning feeds the summary. When none remain the device list
                // is emptied; otherwise CurrentMonitorDeviceInfo is added once.
                BaseViewModel.FirstMonitorInfo = CurrentMonitorDeviceInfo.MonitorInfos.FirstOrDefault();
                if (BaseViewModel.FirstMonitorInfo == null)
                {
                    BaseViewModel.MonitorDeviceInfos.Clear();
                }
                else if (!BaseViewModel.MonitorDeviceInfos.Contains(CurrentMonitorDeviceInfo))
                {
                    BaseViewModel.MonitorDeviceInfos.Add(CurrentMonitorDeviceInfo);
                }
            }
        }

        /// <summary>
        /// Runs base.OnUnLoad first, then cancels the token so pending loads skip subscribing,
        /// removes this card's handlers for the current serial, and sets DeviceMode to null.
        /// </summary>
        public override void OnUnLoad()
        {
            base.OnUnLoad();
            _lifecycleCts.Cancel();
            ErrorInfoWebSocketRegistration.UnregisterSingleDeviceCard(DeviceMode?.Sn, WsHandlerTag);
            DeviceMode = null;
        }

        /// <summary>
        /// Records a device-monitor entry click, then opens the monitor log page with index 0.
        /// </summary>
        public void NavigateToDeviceAlarmLog()
        {
            MonitorControlTrackingUtil.TrackDeviceEntryClick(TerminalControlOperationType.ErrorInfo_DeviceMonitor, DeviceMode);
            RouterManager.Instance.MonitorRouter?.NavigateTo(MonitorRouterName.MonitorLog, new Dictionary<string, object> { { "index", 0 } });
        }

        /// <summary>
        /// Records a program-monitor entry click; it opens the same log page with the same index 0
        /// as the device entry.
        /// </summary>
        public void NavigateToProgramAlarmLog()
        {
            MonitorControlTrackingUtil.TrackDeviceEntryClick(TerminalControlOperationType.ErrorInfo_ProgramMonitor, DeviceMode);
            RouterManager.Instance.MonitorRouter?.NavigateTo(MonitorRouterName.MonitorLog, new Dictionary<string, object> { { "index", 0 } });
        }

        /// <summary>
        /// A card click counts as the program-monitor entry.
        /// </summary>
        protected override void OnCardClickAction(object obj)
        {
            NavigateToProgramAlarmLog();
        }

        /// <summary>
        /// The more action counts as the device-monitor entry.
        /// </summary>
        protected override void OnMoreClickAction(object obj)
        {
            NavigateToDeviceAlarmLog();
        }

        /// <summary>
        /// Identifies this card's details page as the error-info view.
        /// </summary>
        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.ErrorInfo;
        }
    }
}
