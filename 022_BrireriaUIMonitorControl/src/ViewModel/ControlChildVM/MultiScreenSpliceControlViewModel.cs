/*
 * View model for the multi-screen splice settings page. It reads a device's auto-splice
 * configuration through PlayControlService, maps it onto bindable properties and writes the edited
 * state back. OnUpdateDeviceModel, OnReadBack and the LoadMutiScreen command all go through
 * LoadMutiScreenInfo. That method fills LastAutoSpliceManageInfo, which becomes the baseline that
 * OnApply compares against and that ApplyMutiScreen builds its set request from. Both device round
 * trips capture aok's Sn when the request starts. Their callbacks then run on the UI dispatcher
 * and discard the result if that Sn has changed since. While IsMutiScreenLoading is true, derived
 * visibility notifications are suppressed and are raised once at the end of the load.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Bll;
using Brireria.Bll.Device.Control;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.UI.Common.Component;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.ViewModel.Home;
namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public class MultiScreenSpliceControlViewModel : AbsSettingControlViewModel
    {
        private const string TitleResourceName = "PlayControl_MutiScreen";
        /// <summary>
        /// Upper bound for the splice count when the device's HDMI splice config reports no
        /// positive MaxNum; CalculateMutiScreenMaxAmount takes the smaller of this and the
        /// width-based limit.
        /// </summary>
        private const int DefaultAutoSpliceMaxAmount = 8;

        private bool _isSuportMutiScreen;
        public bool IsSuportMutiScreen
        {
            get
            {
                return _isSuportMutiScreen;
            }
            set
            {
                SetProperty(ref _isSuportMutiScreen, value);
            }
        }

        private int _screenWidth;
        public int ScreenWidth
        {
            get
            {
                return _screenWidth;
            }
            set
            {
                SetProperty(ref _screenWidth, value);
            }
        }

        private bool _isMutiScreenLoading;
        public bool IsMutiScreenLoading
        {
            get
            {
                return _isMutiScreenLoading;
            }
            set
            {
                SetProperty(ref _isMutiScreenLoading, value);
            }
        }

        private string _mutiScreenErrorMsg = "";
        public string MutiScreenErrorMsg
        {
            get
            {
                return _mutiScreenErrorMsg;
            }
            set
            {
                SetProperty(ref _mutiScreenErrorMsg, value);
            }
        }

        private bool _isMutiScreenError;
        public bool IsMutiScreenError
        {
            get
            {
                return _isMutiScreenError;
            }
            set
            {
                SetProperty(ref _isMutiScreenError, value);
            }
        }

        private bool _isMutiScreenBtnRotating;
        public bool IsMutiScreenBtnRotating
        {
            get
            {
                return _isMutiScreenBtnRotating;
            }
            set
            {
                SetProperty(ref _isMutiScreenBtnRotating, value);
            }
        }

        private bool _isChecked_LeftToRight;
        public bool IsChecked_LeftToRight
        {
            get
            {
                return _isChecked_LeftToRight;
            }
            set
            {
                SetProperty(ref _isChecked_LeftToRight, value);
            }
        }

        private bool _isChecked_RightToLeft;
        public bool IsChecked_RightToLeft
        {
            get
            {
                return _isChecked_RightToLeft;
            }
            set
            {
                SetProperty(ref _isChecked_RightToLeft, value);
            }
        }

        private bool _isChecked_Amount;
        public bool IsChecked_Amount
        {
            get
            {
                return _isChecked_Amount;
            }
            set
            {
                SetProperty(ref _isChecked_Amount, value);
            }
        }

        private bool _isChecked_Width;
        public bool IsChecked_Width
        {
            get
            {
                return _isChecked_Width;
            }
            set
            {
                SetProperty(ref _isChecked_Width, value);
            }
        }

        /// <summary>
        /// Defaults that apply until ApplyManageInfoToUi replaces both bounds with the limits
        /// resolved from the device's reply.
        /// </summary>
        private int _mutiScreenMinWidth = 64;
        public int MutiScreenMinWidth
        {
            get
            {
                return _mutiScreenMinWidth;
            }
            set
            {
                SetProperty(ref _mutiScreenMinWidth, value);
            }
        }

        private int _mutiScreenMaxWidth = 4096;
        public int MutiScreenMaxWidth
        {
            get
            {
                return _mutiScreenMaxWidth;
            }
            set
            {
                SetProperty(ref _mutiScreenMaxWidth, value);
            }
        }

        private int _maxAmount;
        public int MaxAmount
        {
            get
            {
                return _maxAmount;
            }
            set
            {
                SetProperty(ref _maxAmount, value);
            }
        }

        private int _amount;
        public int Amount
        {
            get
            {
                return _amount;
            }
            set
            {
                // The splice count never drops below 1, so a bound value of 0 or -3 is stored as
                // 1; the upper bound MaxAmount is enforced separately by ApplyManageInfoToUi and
                // ApplyMutiScreen.
                if(value <= 1)
                {
                    value = 1;
                }
                SetProperty(ref _amount, value);
            }
        }

        private int _width;
        public int Width
        {
            get
            {
                return _width;
            }
            set
            {
                SetProperty(ref _width, value);
            }
        }

        private string _widthStringTips = string.Empty;
        public string WidthStringTips
        {
            get
            {
                return _widthStringTips;
            }
            set
            {
                SetProperty(ref _widthStringTips, value);
            }
        }

        private bool _isLegacySplice = true;
        public bool IsLegacySplice
        {
            get
            {
                return _isLegacySplice;
            }
            set
            {
                SetProperty(ref _isLegacySplice, value);
            }
        }

        private bool _isSpliceSlaveDevice;
        public bool IsSpliceSlaveDevice
        {
            get
            {
                return _isSpliceSlaveDevice;
            }
            set
            {
                SetProperty(ref _isSpliceSlaveDevice, value);
            }
        }

        /// <summary>
        /// Built in the initializer so the combo box has items before any device is loaded;
        /// LanguageChanged rebuilds it with re-translated labels.
        /// </summary>
        private ObservableCollection<MemberValue> _spliceModeList = BuildSpliceModeList();
        public ObservableCollection<MemberValue> SpliceModeList
        {
            get
            {
                return _spliceModeList;
            }
            set
            {
                SetProperty(ref _spliceModeList, value);
            }
        }

        private int _selectedSpliceMode;
        public int SelectedSpliceMode
        {
            get
            {
                return _selectedSpliceMode;
            }
            set
            {
                // SelectedSpliceModeItem is derived from this integer, so the view's combo box is
                // notified only when the stored mode actually changes.
                if(SetProperty(ref _selectedSpliceMode, value))
                {
                    RaisePropertyChanged("SelectedSpliceModeItem");
                }
            }
        }

        public MemberValue SelectedSpliceModeItem
        {
            get
            {
                // Looks up the entry whose Mvalue matches, e.g. mode 2 finds the Adaptive entry; a
                // mode with no matching entry yields null.
                return SpliceModeList.FirstOrDefault(x => x.Mvalue == SelectedSpliceMode);
            }
            set
            {
                // A null coming from the view is ignored, so the stored mode stays as it was
                // instead of being reset.
                if(value == null)
                {
                    return;
                }

                SelectedSpliceMode = value.Mvalue;
            }
        }

        public bool IsNewSpliceConfigPanelVisible
        {
            get
            {
                // Mode 1 is the Auto entry of SpliceModeList, so the new-protocol config panel
                // shows only for non-legacy devices set to Auto.
                return !IsLegacySplice && SelectedSpliceMode == 1;
            }
        }

        public bool IsLegacySpliceConfigPanelVisible
        {
            get
            {
                return IsLegacySplice && IsMutiScreenOpen;
            }
        }

        public bool IsMutiScreenConfigEditable
        {
            get
            {
                // Slave devices and any in-flight read or write lock the inputs; OnPropertyChanged
                // re-raises this whenever the loading or rotating flag changes.
                return !IsSpliceSlaveDevice && !IsMutiScreenLoading && !IsMutiScreenBtnRotating;
            }
        }

        public bool IsSpliceModeComboEnabled
        {
            get
            {
                // Same as IsMutiScreenConfigEditable, plus the mode combo only applies to the
                // non-legacy protocol.
                return !IsLegacySplice && !IsSpliceSlaveDevice && !IsMutiScreenLoading && !IsMutiScreenBtnRotating;
            }
        }

        private bool _isMutiScreenOpen;
        public bool IsMutiScreenOpen
        {
            get
            {
                return _isMutiScreenOpen;
            }
            set
            {
                SetProperty(ref _isMutiScreenOpen, value);
            }
        }

        /// <summary>
        /// Last snapshot read from or successfully written to the device; null means nothing is
        /// loaded, and OnApply refuses to send in that case.
        /// </summary>
        private AutoSpliceManageInfo _lastAutoSpliceManageInfo;
        public AutoSpliceManageInfo LastAutoSpliceManageInfo
        {
            get
            {
                return _lastAutoSpliceManageInfo;
            }
            set
            {
                SetProperty(ref _lastAutoSpliceManageInfo, value);
            }
        }

        public ICommand LoadMutiScreen
        {
            get
            {
                // A new command is created on every get, and its can-execute always returns true.
                return new DelegateCommand<object>(obj =>
                {
                    LoadMutiScreenInfo();
                }, obj =>
                {
                    return true;
                });
            }
        }

        public MultiScreenSpliceControlViewModel()
        {
            // Default radio selection is left-to-right and split by amount until a device reply
            // overwrites it.
            IsChecked_LeftToRight = true;
            IsChecked_Amount = true;
            // MaxAmount is still 0 here, so the tip shows 0 until ApplyManageInfoToUi recomputes
            // it.
            WidthStringTips = string.Format(ResourceDictionaryManager.GetResource("PlayControl_MutiScreenCountFormat"), MaxAmount);
            RegisterLanguageChangedHandler(LanguageChanged);
        }

        private void LanguageChanged(object sender, Config.LanguageType e)
        {
            WidthStringTips = string.Format(ResourceDictionaryManager.GetResource("PlayControl_MutiScreenCountFormat"), MaxAmount);
            // Replacing the list creates new MemberValue instances, so SelectedSpliceModeItem is
            // raised to make the combo box re-find the current mode among them.
            SpliceModeList = BuildSpliceModeList();
            RaisePropertyChanged("SelectedSpliceModeItem");
        }

        public override string GetTitle()
        {
            return ResourceDictionaryManager.GetResource(TitleResourceName);
        }

        public override void SetOnUpdateParentHandle(Action<MonitorHomeSettingUpdateInfo> onUpdateParentHandle)
        {
            base.SetOnUpdateParentHandle(onUpdateParentHandle);
            // The parent shows the apply and read-back buttons right away; LoadMutiScreenInfo may
            // later hide the apply button if reading fails.
            onUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo
            {
                IsShowApplyBtn = true,
                IsShowReadBackBtn = true
            });
        }

        protected override void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            base.OnUpdateDeviceModel(deviceModel);

            if(deviceModel == null)
            {
                return;
            }

            // A missing config chain counts as supported here, so only an explicit AutoSplice of
            // false sends the user back out of this page.
            bool isAutoSpliceDriveSupported = deviceModel.SFConfig?.ConfigInfo?.ScreenConfig?.AutoSplice != false;
            if(!isAutoSpliceDriveSupported)
            {
                RouterManager.Instance.MonitorHomeSettingRouter?.GoBack();
                return;
            }

            PlayControlService.Instance.SetDeviceModel(deviceModel);

            // DisplayWidth is preferred when positive; otherwise the raw Width is used, e.g.
            // DisplayWidth 0 and Width 1920 gives 1920.
            ScreenWidth = deviceModel.DisplayWidth > 0 ? deviceModel.DisplayWidth : deviceModel.Width;
            // Unlike the check above, this needs AutoSplice to be exactly true. A device whose
            // config is null stays on the page but is treated as unsupported and is not queried.
            IsSuportMutiScreen = deviceModel.SFConfig?.ConfigInfo?.ScreenConfig?.AutoSplice == true;
            // Clears the previous device's baseline, so an apply cannot send a request built from
            // another device's snapshot before the new read completes.
            LastAutoSpliceManageInfo = null;

            if(IsSuportMutiScreen)
            {
                LoadMutiScreenInfo();
            }
            else
            {
                NLogHelper.LogDebug("设备不支持多屏拼接");
            }
        }

        public override Task<bool> OnReadBack()
        {
            if(!IsSuportMutiScreen)
            {
                return Task.FromResult(false);
            }

            // Bridges the callback-based load into a Task; the task completes with the load's
            // success flag, or false if the result was discarded as stale.
            var tcs = new TaskCompletionSource<bool>();
            LoadMutiScreenInfo(result => { tcs.TrySetResult(result); });
            return tcs.Task;
        }

        public override Task<bool> OnApply()
        {
            // Nothing is sent while unsupported, loading, after a read error, with no baseline, or
            // when a non-legacy device is a splice slave.
            if (!IsSuportMutiScreen || IsMutiScreenLoading || IsMutiScreenError || LastAutoSpliceManageInfo == null || (!IsLegacySplice && IsSpliceSlaveDevice))
            {
                return Task.FromResult(false);
            }

            // Only sends when the UI state differs from the last snapshot; after a successful
            // apply that snapshot is the request just sent, so pressing apply again without edits
            // sends nothing.
            bool isDirty = PlayControlService.Instance.IsAutoSpliceDirty(LastAutoSpliceManageInfo, CollectAutoSpliceUiState());
            if (!isDirty)
            {
                return Task.FromResult(false);
            }

            // The returned task completes only after ApplyMutiScreen's UI-thread callback runs its
            // finally block.
            var tcs = new TaskCompletionSource<bool>();
            ApplyMutiScreen(() => { tcs.TrySetResult(false); });
            return tcs.Task;
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Editability depends on these two flags directly, so it is refreshed before the
            // loading guard below returns early.
            if(e.PropertyName == "IsMutiScreenLoading" || e.PropertyName == "IsMutiScreenBtnRotating")
            {
                RaisePropertyChanged("IsMutiScreenConfigEditable");
                RaisePropertyChanged("IsSpliceModeComboEnabled");
            }

            // While a load writes many properties one after another, per-property refreshes are
            // skipped; the finally block in LoadMutiScreenInfo raises them once at the end.
            if(IsMutiScreenLoading)
            {
                return;
            }

            switch(e.PropertyName)
            {
                case "IsMutiScreenOpen":
                case "IsChecked_Amount":
                case "IsChecked_LeftToRight":
                case "IsChecked_RightToLeft":
                case "Amount":
                case "Width":
                case "IsChecked_Width":
                case "SelectedSpliceMode":
                case "IsLegacySplice":
                case "IsSpliceSlaveDevice":
                case "IsMutiScreenBtnRotating":
                    NotifyMutiScreenDisplayProperties();
                    break;
            }
        }

        /// <summary>
        /// Mvalue 1, 2 and 0 are the integers SelectedSpliceMode stores and that
        /// IsNewSpliceConfigPanelVisible tests against 1.
        /// </summary>
        private static ObservableCollection<MemberValue> BuildSpliceModeList()
        {
            return new ObservableCollection<MemberValue>
            {
                new MemberValue { Member = ResourceDictionaryManager.GetResource("PlayControl_SpliceMode_Auto"), Mvalue = 1 },
                new MemberValue { Member = ResourceDictionaryManager.GetResource("PlayControl_SpliceMode_Adaptive"), Mvalue = 2 },
                new MemberValue { Member = ResourceDictionaryManager.GetResource("PlayControl_SpliceMode_Close"), Mvalue = 0 }
            };
        }

        private AutoSpliceUiState CollectAutoSpliceUiState()
        {
            // Encodes the radio pairs as integers matching the device fields read in
            // ApplyManageInfoToUi: Direction 0 left-to-right, 1 right-to-left; Mode 0 by amount, 1
            // by width.
            return new AutoSpliceUiState
            {
                IsLegacy = IsLegacySplice,
                Enable = IsMutiScreenOpen,
                SelectedSpliceMode = SelectedSpliceMode,
                Direction = IsChecked_LeftToRight ? 0 : 1,
                Mode = IsChecked_Amount ? 0 : 1,
                Amount = Amount,
                Width = Width,
                ScreenWidth = ScreenWidth,
                MaxAmount = MaxAmount,
                MinScreenWidth = MutiScreenMinWidth,
                MaxScreenWidth = MutiScreenMaxWidth
            };
        }

        private int ClampMutiScreenWidth(int value)
        {
            // Clamps into the current device limits, e.g. with the defaults 30 becomes 64 and 5000
            // becomes 4096.
            if (value < MutiScreenMinWidth)
            {
                return MutiScreenMinWidth;
            }

            return value > MutiScreenMaxWidth ? MutiScreenMaxWidth : value;
        }

        private int CalculateMutiScreenMaxAmount(int? interfaceMaxAmount)
        {
            // A non-positive screen width is treated as 1 so the division cannot fail.
            int screenWidth = ScreenWidth <= 0 ? 1 : ScreenWidth;
            // Integer division, e.g. MutiScreenMaxWidth 4096 and ScreenWidth 1920 allow 2 screens;
            // 4096 and 5000 give 0, raised to 1 below.
            int amountByWidth = MutiScreenMaxWidth / screenWidth;
            if (amountByWidth < 1)
            {
                amountByWidth = 1;
            }

            int amountByInterface = interfaceMaxAmount.HasValue && interfaceMaxAmount.Value > 0
                ? interfaceMaxAmount.Value
                : DefaultAutoSpliceMaxAmount;
            // Takes the smaller limit: with the 1920 example and no MaxNum from the device, min(2,
            // 8) gives 2; with ScreenWidth 0 and MaxNum 6, min(4096, 6) gives 6.
            int maxAmount = amountByWidth < amountByInterface ? amountByWidth : amountByInterface;
            return maxAmount < 1 ? 1 : maxAmount;
        }

        /// <summary>
        /// Raises every derived visibility and enable property together, because each depends on
        /// several of the stored flags.
        /// </summary>
        private void NotifyMutiScreenDisplayProperties()
        {
            RaisePropertyChanged("IsNewSpliceConfigPanelVisible");
            RaisePropertyChanged("IsLegacySpliceConfigPanelVisible");
            RaisePropertyChanged("IsMutiScreenConfigEditable");
            RaisePropertyChanged("IsSpliceModeComboEnabled");
        }

        public void LoadMutiScreenInfo(Action<bool> onCompleted = null)
        {
            // The device serial is captured before the asynchronous request so the callback can
            // detect that another device was selected meanwhile.
            string requestSn = aok?.Sn;
            // Setting loading first suppresses derived notifications in OnPropertyChanged and
            // disables the inputs until the finally block clears it.
            IsMutiScreenLoading = true;
            IsMutiScreenError = false;
            MutiScreenErrorMsg = "";

            PlayControlService.Instance.GetAutoSpliceInfo((info) =>
            {
                UiDispatcherProvider.Invoke(() =>
                {
                    // A reply for a different device than the current aok is dropped without
                    // touching the UI, and the caller is told false.
                    if (!StringComparer.Ordinal.Equals(requestSn, aok?.Sn))
                    {
                        NLogHelper.LogDebug("多屏拼接回读结果已过期 sn=" + requestSn);
                        onCompleted?.Invoke(false);
                        return;
                    }

                    bool success = false;
                    try
                    {
                        // Success needs a reply flagged successful with Data.Info present, since
                        // ApplyManageInfoToUi reads every split field from Info.
                        success = info != null && info.IsSuccess && info.Data?.Info != null;
                        if (success)
                        {
                            ApplyManageInfoToUi(info.Data);
                            OnUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo { IsShowApplyBtn = true });
                        }
                        else
                        {
                            NLogHelper.LogDebug("获取多屏拼接失败");
                            IsMutiScreenError = true;
                            // Code -1004 selects the no-response text; any other failure,
                            // including a null reply, uses the generic response-error text.
                            MutiScreenErrorMsg = ResourceDictionaryManager.GetResource(info?.Code == -1004
                                ? "ScreenCtl_GetNoResponse"
                                : "ScreenCtl_GetResponseError");
                            OnUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo { IsShowApplyBtn = false });
                        }
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError("多屏拼接回读回调异常 sn=" + requestSn, ex);
                        success = false;
                        IsMutiScreenError = true;
                        MutiScreenErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                        OnUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo { IsShowApplyBtn = false });
                    }
                    finally
                    {
                        // Runs on every non-stale path. It clears loading, raises the derived
                        // properties suppressed during the load, and reports the final success
                        // flag.
                        IsMutiScreenLoading = false;
                        NotifyMutiScreenDisplayProperties();
                        onCompleted?.Invoke(success);
                    }
                });
            });
        }

        private void ApplyManageInfoToUi(AutoSpliceManageInfo manageInfo)
        {
            if (manageInfo.Info == null)
            {
                // LoadMutiScreenInfo already checks Info, so this throw only guards other callers;
                // its caller's catch turns it into an error state.
                throw new ArgumentNullException(nameof(manageInfo.Info));
            }

            // The snapshot is stored first because it is the baseline for the dirty check and for
            // building the next set request.
            LastAutoSpliceManageInfo = manageInfo;
            PlayControlService service = PlayControlService.Instance;
            IsLegacySplice = service.IsAutoSpliceLegacyProtocol(manageInfo);
            IsSpliceSlaveDevice = service.IsAutoSpliceSlaveDevice(manageInfo);
            // The legacy protocol uses the on/off flag, while the newer one uses the splice mode;
            // only the matching property is loaded from the reply.
            if (IsLegacySplice)
            {
                IsMutiScreenOpen = manageInfo.Enable;
            }
            else
            {
                SelectedSpliceMode = service.NormalizeAutoSpliceMode(manageInfo.SpliceMode);
            }
            // Each radio pair is set explicitly from the integer, so values other than 0 or 1
            // leave both options of a pair unchecked.
            IsChecked_LeftToRight = manageInfo.Info.Direction == 0;
            IsChecked_RightToLeft = manageInfo.Info.Direction == 1;
            IsChecked_Amount = manageInfo.Info.Mode == 0;
            IsChecked_Width = manageInfo.Info.Mode == 1;
            var widthLimits = service.ResolveAutoSpliceWidthLimits(manageInfo);
            int minScreenWidth = widthLimits.MinWidth;
            int maxScreenWidth = widthLimits.MaxWidth;
            MutiScreenMinWidth = minScreenWidth;
            MutiScreenMaxWidth = maxScreenWidth;

            int? interfaceMaxAmount = manageInfo.Info.SpliceHdmiConfig?.AutospliceHdmiConfig?.MaxNum;
            // Needs the width limits set just above, because CalculateMutiScreenMaxAmount divides
            // MutiScreenMaxWidth by ScreenWidth.
            MaxAmount = CalculateMutiScreenMaxAmount(interfaceMaxAmount);
            WidthStringTips = string.Format(ResourceDictionaryManager.GetResource("PlayControl_MutiScreenCountFormat"), MaxAmount);

            int screenWidth = ScreenWidth <= 0 ? 1 : ScreenWidth;
            // The count is derived from total length, e.g. TotalLength 3840 on a 1920 wide screen
            // gives 2; then it is raised to at least 1 and capped at MaxAmount.
            Amount = manageInfo.Info.TotalLength / screenWidth;
            Amount = Amount < 1 ? 1 : Amount;
            Amount = Amount > MaxAmount ? MaxAmount : Amount;
            // The same total length fills the width field, clamped into the resolved limits, so
            // both split modes show values for the current configuration.
            Width = ClampMutiScreenWidth(manageInfo.Info.TotalLength);
        }

        private void ApplyMutiScreen(Action onCompleted)
        {
            // Re-clamps the inputs before building the request, because the user may have typed
            // values outside the current limits.
            Amount = Amount > MaxAmount ? MaxAmount : Amount;
            Width = ClampMutiScreenWidth(Width);
            AutoSpliceManageInfo manageInfo = PlayControlService.Instance.BuildAutoSpliceSetRequest(LastAutoSpliceManageInfo, CollectAutoSpliceUiState());
            // The device and serial are captured now so tracking reports the device that was sent
            // to, and the callback can detect a device switch.
            DeviceModel device = aok;
            string requestSn = aok?.Sn;
            // The enable state is read from the built request, not from IsMutiScreenOpen, so
            // tracking records what was actually sent.
            bool isEnableAtRequest = manageInfo.Enable;
            string trackingValue = BuildTrackingValue(isEnableAtRequest);
            IsMutiScreenBtnRotating = true;

            PlayControlService.Instance.SetAutoSpliceInfo(manageInfo, (info) =>
            {
                bool spliceOk = info != null && info.IsSuccess;
                string spliceResponseMsg = info?.OriginalMessage ?? string.Empty;
                try
                {
                    // Tracking runs in the service callback before the dispatcher hop and inside
                    // its own try, so a tracking failure cannot stop the UI result handling below.
                    MonitorControlTrackingUtil.TrackDeviceAction(
                        isEnableAtRequest ? TerminalControlOperationType.廊桥开启 : TerminalControlOperationType.廊桥关闭,
                        device,
                        spliceOk,
                        "",
                        spliceResponseMsg);

                    MonitorControlTrackingUtil.TrackDeviceAction(
                        TerminalControlOperationType.多屏拼接参数配置,
                        device,
                        spliceOk,
                        trackingValue,
                        spliceResponseMsg);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError("多屏拼接埋点异常 sn=" + requestSn, ex);
                }

                UiDispatcherProvider.Invoke(() =>
                {
                    try
                    {
                        // A result for a device that is no longer selected is only logged; the
                        // finally block still stops the spinner and completes the caller.
                        if (!StringComparer.Ordinal.Equals(requestSn, aok?.Sn))
                        {
                            NLogHelper.LogDebug("多屏拼接下发结果已过期 sn=" + requestSn);
                            return;
                        }

                        if (spliceOk)
                        {
                            // IsMasterDevice is copied from the previous snapshot onto the sent
                            // request before it becomes the new baseline, so that value carries
                            // across applies.
                            manageInfo.IsMasterDevice = LastAutoSpliceManageInfo?.IsMasterDevice;
                            LastAutoSpliceManageInfo = manageInfo;
                            NLogHelper.LogDebug("设置多屏拼接成功");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_MutiScreenSetSuccessTip"));
                        }
                        else
                        {
                            NLogHelper.LogDebug("设置多屏拼接失败");
                            // Code -1004 selects the timeout text; any other failure, including a
                            // null reply, uses the return-error-code text.
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(info?.Code == -1004
                                ? "ScreenCtl_SetErrorTimeout"
                                : "ScreenCtl_SetReturnErrorCode"), ResultType.Fialed);
                        }
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError("多屏拼接下发回调异常 sn=" + requestSn, ex);
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"), ResultType.Fialed);
                    }
                    finally
                    {
                        // Always clears the spinner and signals the caller, which completes the
                        // Task returned by OnApply.
                        IsMutiScreenBtnRotating = false;
                        onCompleted();
                    }
                });
            });
        }

        private string BuildTrackingValue(bool isEnable)
        {
            // In width mode the count is Width divided by ScreenWidth, at least 1, e.g. Width 3000
            // on a 1920 screen reports 1; a non-positive ScreenWidth reports 1.
            string amounType = IsChecked_Amount
                ? Amount.ToString()
                : Math.Max(1, (ScreenWidth <= 0 ? 1 : Width / ScreenWidth)).ToString();
            var obj = new { destEnableType = isEnable ? "开" : "关", destDirectType = IsChecked_LeftToRight ? "从左向右" : "从右向左", mode = IsChecked_Amount ? "按数量" : "按宽度", amount = amounType };
            // Serialized as a configData object holding the four fields, passed as the value of
            // the parameter-configuration tracking event.
            return JsonConvert.SerializeObject(new { configData = obj });
        }
    }
}
