/*
 * Drives the picture-and-sound panel for the device selected in the tree: brightness value and
 * mode, color temperature, black/normal screen state and its timing mode, volume, and a
 * video-source mode flag. On a device change, OnUpdateDeviceModel locks brightness, resubscribes
 * to cross-page change messages and starts AllReadBack, which runs five device reads in parallel.
 * User edits arrive through commands, and brightness, color temperature and volume edits go
 * through debouncers before the service call. Each set callback either stores the value as the new
 * rollback point and publishes a change message, or restores the last confirmed value. A counter
 * bumped on device switch and unload lets late brightness callbacks drop their results.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Control.Brightness.Model;
using brireria.Core.Device.Control.ColorTemperature.Model;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.Helper;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.View.UserControlView.ControlChildView;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;
using Brireria.UI.MonitorControl.ViewModel.Home;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;


namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    using global::Base.MessageCenter;
    using Brireria.Base.TrackingPoint.Models.Enums;
    using CommonEnum = brireria.Core.Device.Control.CommonModel.CommonEnum;
using brireria.Core.Device.Control.CommonModel;

    /// <summary>
    /// Builds on AbsSettingControlViewModel, which provides CurrentDeviceModel, SetProperty,
    /// OnUpdateParentHandle and the overridden load, unload and readback hooks. Every device read
    /// follows the same callback pattern: a TaskCompletionSource is completed from a service
    /// callback and raced against a timeout.
    /// </summary>
    public class ControlPictureViewModel : AbsSettingControlViewModel
    {
        /// <summary>
        /// Private alias for the base class's CurrentDeviceModel. Device-dependent reads go through
        /// it, and stale-callback checks compare against it either by reference or by Sn.
        /// </summary>
        private DeviceModel CurrenModel { get => CurrentDeviceModel; set => CurrentDeviceModel = value; }

        /// <summary>
        /// Backing field for BrightnessValue, which only ever stores whole numbers. The
        /// parameterless SetBrightnessValue sends this field as it stands.
        /// </summary>
        private float _brightnessValue;
        /// <summary>
        /// Generation counter for brightness readbacks. PrepareBrightnessSafeStateOnDeviceSwitch
        /// and OnUnLoad increment it. LightReadBackAsync, GetBrightModel and GetBrightValue capture
        /// it when they start and ignore a reply once it has moved, so a reply for an earlier
        /// device or page cannot overwrite the current one.
        /// </summary>
        private int _brightnessReadSeq;
        /// <summary>
        /// True while a LightReadBackAsync started with isUpdateLoadType false is running, and
        /// cleared in that method's finally block. UpdateBrightModel and GetBrightValue check it so
        /// that a failed read keeps the current mode and error view instead of applying their
        /// failure fallbacks.
        /// </summary>
        private bool _manualLightReadback;

        /// <summary>
        /// Starts true so the manual slider is usable before the first mode readback. After that,
        /// the BrightnessModelStr setter keeps it equal to "mode is MANUALLY".
        /// </summary>
        private bool _manualBriEnable = true;

        /// <summary>
        /// Left at the WPF Visibility default, which is Visible, until OnUpdateDeviceModel sets it
        /// from the device's SupportPeriod capability.
        /// </summary>
        private Visibility _brightnessModelAutoVisibility;

        /// <summary>
        /// 记录亮度值
        /// </summary>
        private float _rollBACKbrightValue = 0;

        /// <summary>
        /// 记录色温值
        /// </summary>
        private float _rollBACKColorTValue = 0;

        /// <summary>
        /// The initial mode is MANUALLY, which agrees with _manualBriEnable starting true.
        /// </summary>
        private string _brightnessModelStr = CommonEnum.AdjustModel.MANUALLY.ToString();
        private bool _briControlEnable = true;
        private ErrorUcvm _briErrorViewMode = new ErrorUcvm();
        private ICommand _brightnessModelSelectCommand;
        private ICommand _valueChangeCommand;
        private float _colorTemperature = 0;
        private bool _isShowControlColorTemperatureView = true;
        /// <summary>
        /// The slider range starts at 0..10000. SimpleVisibility and GetColorTempRange replace it
        /// for each device.
        /// </summary>
        private double _minColorTemperature = default;
        private double _maxColorTemperature = 10000;
        /// <summary>
        /// Also acts as the unit switch for color temperature. While this is Visible,
        /// _colorTemperature and _rollBACKColorTValue hold a step index 0..2 rather than a Kelvin
        /// value. It starts at the WPF default Visible until GetColorTemperatureData calls
        /// SimpleVisibility.
        /// </summary>
        private Visibility _simpControlVisible;
        private Visibility _nomalControlVisible = Visibility.Collapsed;
        private ErrorUcvm _colorTempErrorViewMode = new ErrorUcvm();
        private ErrorUcvm _screenErrorViewMode = new ErrorUcvm();
        /// <summary>
        /// True means the screen state is under TIMING control. SetScreenInfo reads it to decide
        /// which mode to request next.
        /// </summary>
        private bool _screenStateAutoState = false;
        private bool _screenStateManualEnable = true;
        /// <summary>
        /// Both radio flags start true. The first UpdateBlackValue call makes them complementary.
        /// </summary>
        private bool _blackChecked = true;
        private bool _normalChecked = true;
        private bool _blackControlEnable = true;
        private bool _screenControlStateEnable = true;

        /// <summary>
        /// 使用防抖器来优化设置亮度操作的频率
        /// </summary>
        private readonly ActionDebouncer<float> _brightDebouncer = new ActionDebouncer<float>(TimeSpan.FromMilliseconds(400), 0f);

        /// <summary>
        /// 使用防抖器来优化设置色温操作的频率
        /// </summary>
        private readonly ActionDebouncer<float> _colorTempDebouncer = new ActionDebouncer<float>(TimeSpan.FromMilliseconds(400), 0f);

        /// <summary>
        /// 声音响应
        /// </summary>
        private bool _isHdmiSourceVolumeSupportAdjustment = true;

        private ICommand _modeCommand;
        private ICommand _blackCommand;
        /// <summary>
        /// The dialog views and their view models are created anew on every Show* call, so these
        /// fields only hold the most recent instance.
        /// </summary>
        private TimeBrightnessSetView _timeBrightnessView;
        private TimeBrightnessSetVM _timeBrightnessVM;
        private ICommand _timeBrightnessSetCommand;
        private ICommand _autoBrightnessSetCommand;
        private ScreenStateTimeSetView _autoScreenStatusView;
        private ScreenStateTimeSetVM _autoScreenStatusVM;
        private ICommand _autoScreenSetCommand;
        /// <summary>
        /// One LoadType per panel area. AllReadBack reads these to force a visible reload of any
        /// area whose last load ended in Error.
        /// </summary>
        private LoadType _screenStateLoadType;
        private LoadType _lightLoadType;
        private LoadType _colorTemperatureLoadType;
        private LoadType _volumeLoadType;

        private BrightnessMappingTableView _environmentBrightView;
        private BrightnessMappingTableVM _environmentBrightVM;
        private bool _isSupportVolume;
        private double _audioValue;
        private double _audioValueBack;
        /// <summary>
        /// Volume edits go through their own 400 ms debouncer, typed int to match the whole-number
        /// volume sent to PlayControlService.
        /// </summary>
        private readonly ActionDebouncer<int> _setVolumnValueDebouncer = new ActionDebouncer<int>(TimeSpan.FromMilliseconds(400), -1);
        private bool _isdaptiveMode;

        /// <summary>
        /// Clears the current device when the new tree selection is not a device item, before the
        /// base class handles the selection. Device-bound reads started afterwards then see null
        /// instead of the previously selected device.
        /// </summary>
        public override void OnTreeItemModelChanged(TreeItemModel model)
        {
            if (model is not TreeDeviceItemModel)
            {
                CurrenModel = null;
            }

            base.OnTreeItemModelChanged(model);
        }

        public float BrightnessValue
        {
            get
            {
                // Both the getter and the setter truncate toward zero. Setting 55.7 stores 55, and
                // the getter returns 55.
                return (int)_brightnessValue;
            }

            set
            {
                // The comparison uses the incoming float. Assigning 55.7 while 55 is stored still
                // passes the check, and SetProperty then receives 55 again.
                if (_brightnessValue != value)
                {
                    SetProperty(ref _brightnessValue, (int)value);
                }
            }
        }

        /// <summary>
        /// 启用调节亮度
        /// </summary>
        public bool ManualBriEnable
        {
            get { return _manualBriEnable; }
            set { SetProperty(ref _manualBriEnable, value); }
        }

        /// <summary>
        /// 选择模式布局是否可见
        /// </summary>
        public Visibility BrightnessModelAutoVisibility
        {
            get { return _brightnessModelAutoVisibility; }
            set { SetProperty(ref _brightnessModelAutoVisibility, value); }
        }

        /// <summary>
        /// 亮度模式字符串
        /// </summary>
        public string BrightnessModelStr
        {
            get
            {
                return _brightnessModelStr;
            }
            set
            {
                LogModuleType moduleType = LogModuleType.Debug;
                NLogHelper.LogInfo(moduleType, $"{CurrenModel?.Sn} 更新BrightnessModelStr：{_brightnessModelStr} => {value}");
                SetProperty(ref _brightnessModelStr, value);
                // Any mode other than exactly MANUALLY, such as TIMING, disables the manual
                // brightness slider. That includes a fallback value coming from UpdateBrightModel.
                ManualBriEnable = value == CommonEnum.AdjustModel.MANUALLY.ToString();
            }
        }

        /// <summary>
        /// 启用亮度控制
        /// </summary>
        public bool BriControlEnable
        {
            get { return _briControlEnable; }
            set { SetProperty(ref _briControlEnable, value); }
        }

        /// <summary>
        /// 亮度显示图片
        /// </summary>
        public ErrorUcvm BriErrorViewMode
        {
            get { return _briErrorViewMode; }
            set { SetProperty(ref _briErrorViewMode, value); }
        }

        /// <summary>
        /// 记录亮度
        /// </summary>
        public float RollBACKBrightValue
        {
            get
            {
                // Truncated like BrightnessValue, so the slider and the rollback value always
                // compare as whole numbers.
                return (int)_rollBACKbrightValue;
            }

            set
            {
                if (_rollBACKbrightValue != value)
                {
                    SetProperty(ref _rollBACKbrightValue, (int)value);
                }
            }
        }

        /// <summary>
        /// 模式切换命令
        /// </summary>
        public ICommand BrightnessModelSelectCommand
        {
            get
            {
                if (_brightnessModelSelectCommand == null)
                {
                    // The async lambda awaits SetBriMode, but the command invocation itself does
                    // not wait for it. CanExecute always returns true.
                    _brightnessModelSelectCommand = new DelegateCommand<object>(async (res) =>
                    {
                        await OnBrightnessModelSelectAction(res);
                    }, (arg) => { return true; });
                }

                return _brightnessModelSelectCommand;
            }
        }

        private async Task OnBrightnessModelSelectAction(object obj)
        {
            // A null parameter does nothing. Any other object is converted with ToString, and
            // SetBriMode must then parse that string as an AdjustModel name.
            if (obj == null)
            {
                return;
            }

            await SetBriMode(obj.ToString() ?? string.Empty);
        }

        public ICommand ValueChangeCommand
        {
            get
            {
                if (_valueChangeCommand == null)
                {
                    // The command parameter is ignored. BrightnessValueChanged sends the value
                    // already bound into BrightnessValue.
                    _valueChangeCommand = new DelegateCommand<object>(BrightnessValueChanged, (arg) => { return true; });
                }
                return _valueChangeCommand;
            }
        }

        private void BrightnessValueChanged(object obj)
        {
            SetBrightnessValue();
        }

        /// <summary>
        /// 色温icon
        /// </summary>
        public bool IsShowControlColorTemperatureView
        {
            get
            {
                return _isShowControlColorTemperatureView;
            }
            set
            {
                SetProperty(ref _isShowControlColorTemperatureView, value);
            }
        }

        /// <summary>
        /// 色温值
        /// </summary>
        public float ColorTemperature
        {
            get
            {
                return (int)_colorTemperature;
            }

            set
            {
                // Stored as a whole number. Depending on _simpControlVisible, it holds either a
                // Kelvin value or a three-step index.
                SetProperty(ref _colorTemperature, (int)value, false);
            }
        }

        public double MinColorTemperature
        {
            get
            {
                return (int)_minColorTemperature;
            }

            set
            {
                if (_minColorTemperature != value)
                {
                    // Stored truncated to int. Example: a device range of 2700.5 becomes 2700.
                    SetProperty(ref _minColorTemperature, (int)value);
                }
            }
        }

        public double MaxColorTemperature
        {
            get { return (int)_maxColorTemperature; }
            set
            {
                if (_maxColorTemperature != value)
                {
                    SetProperty(ref _maxColorTemperature, (int)value);
                }
            }
        }

        public Visibility SimpControlVisible
        {
            get { return _simpControlVisible; }
            set { SetProperty(ref _simpControlVisible, value); }
        }

        public Visibility NomalControlVisible
        {
            get { return _nomalControlVisible; }
            set { SetProperty(ref _nomalControlVisible, value); }
        }


        public ErrorUcvm ColorTempErrorViewMode
        {
            get { return _colorTempErrorViewMode; }
            set { SetProperty(ref _colorTempErrorViewMode, value); }
        }

        public ErrorUcvm ScreenErrorViewMode
        {
            get { return _screenErrorViewMode; }
            set { SetProperty(ref _screenErrorViewMode, value); }
        }

        public bool ScreenStateAutoState
        {
            get { return _screenStateAutoState; }
            set { SetProperty(ref _screenStateAutoState, value); }
        }

        public bool ScreenStateManualEnable
        {
            get { return _screenStateManualEnable; }
            set
            {
                SetProperty(ref _screenStateManualEnable, value);
                // The manual flag is mirrored into ScreenControlStateEnable, so one assignment
                // updates both bindings.
                ScreenControlStateEnable = value;
            }
        }

        public bool BlackChecked
        {
            get { return _blackChecked; }
            set { SetProperty(ref _blackChecked, value); }
        }

        public bool NormalChecked
        {
            get { return _normalChecked; }
            set { SetProperty(ref _normalChecked, value); }
        }

        public bool BlackControlEnable
        {
            get { return _blackControlEnable; }
            set { SetProperty(ref _blackControlEnable, value); }
        }

        /// <summary>
        /// 启止画面控制
        /// </summary>
        public bool ScreenControlStateEnable
        {
            get { return _screenControlStateEnable; }
            set { SetProperty(ref _screenControlStateEnable, value); }
        }

        public ICommand ScreenStateModelSelectCommand
        {
            get
            {
                if (_modeCommand == null)
                {
                    // The parameter is ignored. SetScreenInfo chooses the requested mode from
                    // ScreenStateAutoState alone.
                    _modeCommand = new DelegateCommand<object>(async (result) =>
                    {
                        await SetScreenInfo();
                    }, (arg) => { return true; });
                }

                return _modeCommand;
            }
        }

        public ICommand BlackCommand
        {
            get
            {
                if (_blackCommand == null)
                {
                    // The parameter is ignored. SetBlackScreenValue reads _normalChecked, which
                    // the radio binding has already updated.
                    _blackCommand = new DelegateCommand<object>(SetBlackValueCommand, (arg) => { return true; });
                }

                return _blackCommand;
            }
        }

        public ICommand TimeBrightnessSetCommand
        {
            get
            {
                if (_timeBrightnessSetCommand == null)
                {
                    _timeBrightnessSetCommand = new DelegateCommand<object>(OnTimeBrightCommand, (arg) => { return true; });
                }

                return _timeBrightnessSetCommand;
            }
        }

        public ICommand AutoBrightnessSetCommand
        {
            get
            {
                if (_autoBrightnessSetCommand == null)
                {
                    _autoBrightnessSetCommand = new DelegateCommand<object>(EnvironmentBrightnessCommand, (arg) => { return true; });
                }

                return _autoBrightnessSetCommand;
            }
        }

        public ICommand AutoScreenSetCommand
        {
            get
            {
                if (_autoScreenSetCommand == null)
                {
                    // The confirm action passed to the dialog marks the screen state as automatic
                    // once the user confirms a schedule.
                    _autoScreenSetCommand = new DelegateCommand<object>(AutoScreentCommand, (arg) => { return true; });
                }

                return _autoScreenSetCommand;
            }
        }

        /// <summary>
        /// No setup happens here. Subscriptions and readbacks begin only when OnUpdateDeviceModel
        /// receives a device.
        /// </summary>
        public ControlPictureViewModel()
        {

        }

        public override string GetTitle()
        {
            return ResourceDictionaryManager.GetResource("Control_ScreenControl");
        }

        public override Task<bool> OnReadBack()
        {
            NLogHelper.LogInfo(LogModuleType.Ui, "OnReadBack " + CurrenModel?.Sn);
            // A refresh with isUpdateLoadType false: areas that are not in Error keep their
            // LoadType and report a failure only as a warning toast. AllReadBack still forces a
            // Loading cycle for areas already in Error.
            return AllReadBack(false);
        }

        protected override void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            // Hides the parent's apply button on every update, including a null device.
            OnUpdateParentHandle?.Invoke(new MonitorHomeSettingUpdateInfo()
            {
                IsShowApplyBtn = false,
            });

            // With a null device, only the button update above happens. Subscriptions, visibility
            // flags and values stay as they were.
            if (deviceModel != null)
            {
                NLogHelper.LogInfo(LogModuleType.Ui, "OnDeviceModelChanged " + deviceModel.Sn);
                // The brightness area must be locked and the sequence bumped before any new read
                // starts. Callbacks still in flight for the previous device then see a changed seq
                // and discard themselves.
                PrepareBrightnessSafeStateOnDeviceSwitch(deviceModel.Sn);

                // Unsubscribing before subscribing keeps the handler registrations balanced across
                // repeated device changes.
                UnSubscribeDeviceValueChanged();
                SubscribeDeviceValueChanged();

                // A missing SFConfig, or SupportPeriod false, hides the automatic/timed mode
                // selector. Only manual brightness is then offered.
                var result = deviceModel.SFConfig?.ConfigInfo.BrightConfig.SupportPeriod ?? false;
                BrightnessModelAutoVisibility = result ? Visibility.Visible : Visibility.Collapsed;
                UpdateHdmiSourceVolumeSupportAdjustment();
                NLogHelper.LogInfo(LogModuleType.Debug, $"[{deviceModel.Sn}] 亮度模式能力判定 SupportPeriod={result}, AutoRadioVisibility={BrightnessModelAutoVisibility}, CurrentMode={BrightnessModelStr}");
                // Runs without being awaited and with isUpdateLoadType true, so each area shows
                // Loading and then Normal or Error.
                _ = AllReadBack();
            }
        }

        /// <summary>
        /// Puts brightness into a loading, locked state. The seq bump invalidates pending
        /// brightness callbacks, and both controls are disabled. BrightnessModelStr is kept
        /// unchanged, which the log records as keepMode. UpdateBrightnessValue re-enables the
        /// slider after a successful value read, and ManualBriEnable is restored through the
        /// BrightnessModelStr setter when the mode is read back.
        /// </summary>
        private void PrepareBrightnessSafeStateOnDeviceSwitch(string newDeviceSn)
        {
            _brightnessReadSeq++;
            LightLoadType = LoadType.Loading;
            BriControlEnable = false;
            ManualBriEnable = false;
            BriErrorViewMode.SetWorking();
            NLogHelper.LogInfo(LogModuleType.Debug, $"[{newDeviceSn}] 设备切换，亮度状态重置为安全态，readSeq={_brightnessReadSeq}, keepMode={BrightnessModelStr}, vmHash={GetHashCode()}");
        }

        #region 整体回读
        public LoadType ScreenStateLoadType { get => _screenStateLoadType; set => SetProperty(ref _screenStateLoadType, value); }
        public LoadType LightLoadType { get => _lightLoadType; set => SetProperty(ref _lightLoadType, value); }
        public LoadType ColorTemperatureLoadType { get => _colorTemperatureLoadType; set => SetProperty(ref _colorTemperatureLoadType, value); }
        public LoadType VolumeLoadType { get => _volumeLoadType; set => SetProperty(ref _volumeLoadType, value); }

        public ICommand ScreenStateReadBackCommand
        {
            get
            {
                // A new command object is built on each get. A click reloads the screen-state area
                // with the loading indicator.
                return new DelegateCommand<object>((res) =>
                {
                    _ = ScreenStateReadBackAsync(true);
                }, (arg) => { return true; });
            }
        }

        /// <summary>
        /// Reads the screen mode and the black/normal state concurrently and succeeds only if both
        /// succeed. With isUpdateLoadType the outcome is shown as LoadType Normal or Error. Without
        /// it, the LoadType is left alone and only a failure surfaces, as a warning toast.
        /// </summary>
        private async Task<bool> ScreenStateReadBackAsync(bool isUpdateLoadType = true)
        {
            if (isUpdateLoadType)
            {
                ScreenStateLoadType = LoadType.Loading;
            }

            // GetBlackScreenState disables the black/normal control and shows the working view
            // before its request is sent.
            Task<bool> task1 = GetBlackScreenState();
            Task<bool> task2 = GetBlackScreenValue();

            List<Task<bool>> tasks = new List<Task<bool>>(2)
            {
                task1,
                task2
            };

            // If either callback set an exception, awaiting WhenAll rethrows it here. The method
            // then exits without updating LoadType or showing a toast.
            bool[] results = await Task.WhenAll(tasks);

            bool anyFailed = results.Any(r => !r);


            if (isUpdateLoadType)
            {
                ScreenStateLoadType = anyFailed ? LoadType.Error : LoadType.Normal;
            }
            else if (anyFailed)
            {
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Common_ReadBackFailed"), ResourceDictionaryManager.GetResource("Control_ScreenControl")), ResultType.Warn);
            }

            return !anyFailed;
        }

        public ICommand LightReadBackCommand
        {
            get
            {
                // Unlike the other area refresh commands, this passes false. LightLoadType stays
                // as it is, and a failure re-enables the brightness control and shows a toast.
                // _manualLightReadback is set for the duration, so a failed read neither resets
                // the mode nor switches to the fail view.
                return new DelegateCommand<object>((res) =>
                {
                    _ = LightReadBackAsync(false);
                }, (arg) => { return true; });
            }
        }

        /// <summary>
        /// Reads the brightness mode and value concurrently and returns true only when both
        /// succeed. The captured seq decides whether this call may still change LightLoadType when
        /// it finishes.
        /// </summary>
        private async Task<bool> LightReadBackAsync(bool isUpdateLoadType = true)
        {
            int seq = _brightnessReadSeq;
            string deviceSn = CurrenModel?.Sn;
            NLogHelper.LogInfo(LogModuleType.Debug, $"[{deviceSn}] LightReadBackAsync start seq={seq} isUpdateLoadType={isUpdateLoadType}");
            // The flag is true only for a manual refresh, that is when isUpdateLoadType is false.
            _manualLightReadback = !isUpdateLoadType;
            try
            {
                if (isUpdateLoadType && seq == _brightnessReadSeq)
                {
                    LightLoadType = LoadType.Loading;
                }

                Task<bool> model = GetBrightModel();
                Task<bool> brightValue = GetBrightValue();
                List<Task<bool>> tasks = new List<Task<bool>>(2)
                {
                    model,
                    brightValue
                };

                bool[] results = await Task.WhenAll(tasks);

                bool anyFailed = results.Any(r => !r);

                if (isUpdateLoadType)
                {
                    // If a device switch or unload moved the counter during the reads, the final
                    // LoadType is left to the newer readback, and only a log line records the
                    // drop.
                    if (seq == _brightnessReadSeq)
                    {
                        LightLoadType = anyFailed ? LoadType.Error : LoadType.Normal;
                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.Debug, $"[{deviceSn}] LightReadBackAsync drop end seq={seq}, currentSeq={_brightnessReadSeq}");
                    }
                }
                else if (anyFailed)
                {
                    // GetBrightModel disabled the control at the start, and only a successful
                    // value read turns it back on. A failed manual refresh therefore re-enables it
                    // here so the user can try again.
                    BriControlEnable = true;
                    ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Common_ReadBackFailed"), ResourceDictionaryManager.GetResource("Control_Light")), ResultType.Warn);
                }

                return !anyFailed;
            }
            finally
            {
                // Runs on success and on exception, so later reads go back to the normal failure
                // handling.
                _manualLightReadback = false;
            }
        }

        public ICommand ColorTemperatureReadBackCommand
        {
            get
            {
                return new DelegateCommand<object>((res) =>
                {
                    // Reloads color temperature with the loading indicator. Devices without color
                    // temperature support finish immediately as Normal.
                    _ = ColorTemperatureReadBackAsync(true);
                }, (arg) => { return true; });
            }
        }

        /// <summary>
        /// Same pattern as the screen-state readback, but with a single read.
        /// GetColorTemperatureData returns true for devices without color temperature support, so
        /// those never show Error.
        /// </summary>
        private async Task<bool> ColorTemperatureReadBackAsync(bool isUpdateLoadType = true)
        {
            if (isUpdateLoadType)
            {
                ColorTemperatureLoadType = LoadType.Loading;
            }

            bool result = await GetColorTemperatureData();
            if (isUpdateLoadType)
            {
                ColorTemperatureLoadType = result ? LoadType.Normal : LoadType.Error;
            }
            else if (!result)
            {
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Common_ReadBackFailed"), ResourceDictionaryManager.GetResource("Control_ColorTemperature")), ResultType.Warn);
            }

            return result;
        }

        public ICommand VolumeReadBackCommand
        {
            get
            {
                return new DelegateCommand<object>((res) =>
                {
                    _ = VolumeReadBackAsync(true);
                }, (arg) => { return true; });
            }
        }

        /// <summary>
        /// GetAudioValue returns true at once for devices without volume support, so that case ends
        /// as Normal and no toast is shown.
        /// </summary>
        private async Task<bool> VolumeReadBackAsync(bool isUpdateLoadType = true)
        {
            if (isUpdateLoadType)
            {
                VolumeLoadType = LoadType.Loading;
            }

            bool result = await GetAudioValue();
            if (isUpdateLoadType)
            {
                VolumeLoadType = result ? LoadType.Normal : LoadType.Error;
            }
            else if (!result)
            {
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Common_ReadBackFailed"), ResourceDictionaryManager.GetResource("PlayControl_BaseAudioValue")), ResultType.Warn);
            }

            return result;
        }

        /// <summary>
        /// Runs the four area readbacks and the video-source mode read concurrently, and returns
        /// true only when all five succeed. An area whose LoadType is Error is refreshed with
        /// isUpdateLoadType forced true. A refresh through OnReadBack therefore turns that area
        /// back to Loading and then Normal or Error, rather than leaving the old error and showing
        /// only a toast. The video-source read never touches a LoadType.
        /// </summary>
        public async Task<bool> AllReadBack(bool isUpdateLoadType = true)
        {
            NLogHelper.LogInfo(LogModuleType.Debug, CurrenModel?.Sn + " 回读全部声音与画面");
            bool[] results = await Task.WhenAll(new List<Task<bool>>{
                ScreenStateReadBackAsync(isUpdateLoadType||ScreenStateLoadType==LoadType.Error),
                LightReadBackAsync(isUpdateLoadType||LightLoadType==LoadType.Error),
                ColorTemperatureReadBackAsync(isUpdateLoadType||ColorTemperatureLoadType==LoadType.Error),
                VolumeReadBackAsync(isUpdateLoadType||VolumeLoadType==LoadType.Error),
                GetSwitchCustomVideoSourceMode(),
            });


            return !results.Any(r => !r);
        }

        #endregion

        #region 亮度

        /// <summary>
        /// 设置亮度模式
        /// </summary>
        /// <param name="modeStr"></param>
        public async Task SetBriMode(string modeStr)
        {
            // The request object is created only to carry the parsed AdjustModel to the service.
            var screenMode = new BrightnessMode();

            // Enum.TryParse matches member names case-sensitively and also accepts numeric
            // strings. If parsing fails, nothing is sent and a mode-set failure warning is shown.
            if (Enum.TryParse(modeStr, out CommonEnum.AdjustModel modelValue))
            {
                // The bound mode string changes before the device answers. SetBrightnessModel's
                // failure callback shows a warning but does not restore the previous mode.
                BrightnessModelStr = modeStr;
                screenMode.AdjustModel = modelValue;
                await SetBrightnessModel(screenMode);
            }
            else
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_Brightness_mode_Set_fail"), ResultType.Warn);
            }
        }

        /// <summary>
        /// 判断设备是否已配置自动亮度方案
        /// </summary>
        public async Task<bool> JudgingAutoModel(Action confirmAction)
        {
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Completes with true when the automatic solution has at least one segment. Otherwise
            // it completes with false and then opens the ambient-brightness dialog, which receives
            // confirmAction. The 2-second token limits only this await: if the callback is late,
            // WaitAsync throws OperationCanceledException to the caller, although the callback may
            // still run afterwards and open the dialog.
            var tcs = new TaskCompletionSource<bool>();

            BrightnessService.Instance.GetAutoAdjustSolution(result =>
            {
                if (result is { IsSuccess: true, Data: not null } && result.Data.SegmentList.Count > 0)
                {
                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetResult(false);
                    ShowEnvironmentBrightnessView(confirmAction);
                }
            });

            // 超时控制（只控制当前 await）
            return await tcs.Task.WaitAsync(cts.Token);
        }

        /// <summary>
        /// 判断设备是否已配置定时亮度方案
        /// </summary>
        public async Task<bool> JudgingTimeModel(Action confirmAction)
        {
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Same flow as JudgingAutoModel, but for the timed brightness schedule. At least one
            // condition counts as configured. Otherwise the timed-brightness dialog opens with
            // confirmAction, and the 2-second token throws to the caller if no answer has arrived.
            var tcs = new TaskCompletionSource<bool>();

            BrightnessService.Instance.GetTimesAdjustSolution(result =>
            {
                if (result is { IsSuccess: true, Data: not null } && result.Data.Conditions.Count > 0)
                {
                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetResult(false);
                    ShowOnTimeBrightView(confirmAction);
                }
            });
            return await tcs.Task.WaitAsync(cts.Token);

        }

        /// <summary>
        /// 判断设备是否已配置定时屏幕状态方案
        /// </summary>
        public async Task<bool> JudgingScreenTimeModel(Action confirmAction)
        {
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var tcs = new TaskCompletionSource<bool>();
            // Same flow for the timed screen-state schedule. At least one condition returns true,
            // while anything else opens the screen-state schedule dialog with confirmAction.
            ScreenStatusService.Instance.GetTimingScreenState(result =>
            {
                if (result is { IsSuccess: true, Data: not null } && result.Data?.Conditions.Count > 0)
                {
                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetResult(false);
                    ShowAutoScreentView(confirmAction);
                }
            });

            return await tcs.Task.WaitAsync(cts.Token);
        }

        /// <summary>
        /// 设置亮度值
        /// </summary>
        public void SetBrightnessValue()
        {
            // Sends the value already bound into the slider. Because of the setter, that value is
            // a whole number.
            SetBrightnessValue(_brightnessValue);
        }

        /// <summary>
        /// 设置亮度值
        /// </summary>
        public void SetBrightnessValue(float brightnessValue)
        {
            // Each slider change goes through the debouncer, which is built with a 400 ms window.
            // The debouncer calls ProcessNextBrightnessCommand with the value and a callback. The
            // final argument is true for every value except 0.
            _brightDebouncer.Debounce(ProcessNextBrightnessCommand, brightnessValue, brightnessValue != 0f);
        }

        /// <summary>
        /// 处理下一个亮度指令的回调函数
        /// </summary>
        /// <param name="brightnessValue"></param>
        /// <param name="callback"></param>
        private void ProcessNextBrightnessCommand(float brightnessValue, Action callback = null)
        {
            NLogHelper.LogInfo(LogModuleType.Debug, $"开始处理亮度值: {brightnessValue}");
            // Updates the bound value before the request, so the slider shows the value being
            // sent. On failure, CheckSetScreenBrightnessResult moves it back.
            BrightnessValue = brightnessValue;
            var brightValue = new BrightValue((float)brightnessValue);
            BrightnessService.Instance.SetScreenBrightness(brightValue, result =>
            {
                CheckSetScreenBrightnessResult(result, brightnessValue);
                // The debouncer's callback runs only after the result has been handled, whether
                // the set succeeded or failed.
                callback?.Invoke();
            });
        }

        /// <summary>
        /// On success, the sent value becomes the new rollback point and is broadcast with the
        /// device Sn. On any failure, including a null result, the slider returns to the last
        /// confirmed value. Example: with rollback 40, dragging to 70 and being rejected sets
        /// BrightnessValue back to 40 and shows a warning. Codes 37 and 17 only choose which
        /// warning resource is shown.
        /// </summary>
        private void CheckSetScreenBrightnessResult(ResultData<BrightValue> result, float nextBrightnessValue)
        {
            if (result is not null)
            {
                if (result.IsSuccess)
                {
                    // Writes the field directly, so no change notification fires for
                    // RollBACKBrightValue, and the value is not truncated here.
                    _rollBACKbrightValue = nextBrightnessValue;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                    NLogHelper.LogDebug($"亮度设置成功: {nextBrightnessValue}");
                    // 亮度调节属于所有设备的"公用属性"，同一时刻广播指示灯，以使得所有界面状态统一以及增加识别度。
                    MessageCenter.Instance.Publish("DEVICE_BRIGHTNESS_CHANGED", new MessageEventArgs(
                        message: "DEVICE_BRIGHTNESS_CHANGED",
                        data: new KeyValuePair<string, int>(CurrenModel?.Sn, (int)nextBrightnessValue)
                    ), DispatcherPriority.DataBind);
                    // Tracking records the value as a whole number, the same one carried in the
                    // broadcast.
                    MonitorControlTrackingUtil.TrackBrightness(ControlPageName.Control, CurrenModel, (int)nextBrightnessValue, true);
                }
                else
                {
                    if (result.Code == 37)
                    {
                        //37同步失败，需要提示客户Lora进行同步后操作
                        BrightnessValue = _rollBACKbrightValue;
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Lora_SyncTip"), ResultType.Warn);
                        NLogHelper.LogError($"亮度设置失败 Lora_SyncTip: {nextBrightnessValue}");
                        MonitorControlTrackingUtil.TrackBrightness(ControlPageName.Control, CurrenModel, (int)nextBrightnessValue, false, result.OriginalMessage ?? string.Empty);
                    }
                    else if (result.Code == 17)
                    {
                        BrightnessValue = _rollBACKbrightValue;
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("ScreenShotText_HDRTooltip"), ResultType.Warn);
                        NLogHelper.LogError($"亮度设置失败 ScreenShotText_HDRTooltip: {nextBrightnessValue}");
                        MonitorControlTrackingUtil.TrackBrightness(ControlPageName.Control, CurrenModel, (int)nextBrightnessValue, false, result.OriginalMessage ?? string.Empty);
                    }
                    else
                    {
                        BrightnessValue = _rollBACKbrightValue;
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_Brightness_Set_fail"), ResultType.Warn);
                        NLogHelper.LogError($"亮度设置失败: {nextBrightnessValue}");
                        MonitorControlTrackingUtil.TrackBrightness(ControlPageName.Control, CurrenModel, (int)nextBrightnessValue, false, result?.OriginalMessage ?? string.Empty);
                    }
                }
            }
            else
            {
                // A null result takes the same path as a generic failure: revert the slider, show
                // the generic warning and track a failure with an empty message.
                BrightnessValue = _rollBACKbrightValue;
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_Brightness_Set_fail"), ResultType.Warn);
                NLogHelper.LogError($"亮度设置失败: {nextBrightnessValue}");
                MonitorControlTrackingUtil.TrackBrightness(ControlPageName.Control, CurrenModel, (int)nextBrightnessValue, false, result?.OriginalMessage ?? string.Empty);
            }
        }
        #endregion

        #region 色温

        /// <summary>
        /// 获取色温数据信息
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetColorTemperatureData()
        {
            // Devices whose config lacks the ColorTemperature flag hide the area and count as a
            // success, so no range or value read takes place.
            IsShowControlColorTemperatureView = CurrenModel?.SFConfig?.ConfigInfo.ColorTemperature ?? false;

            if (!IsShowControlColorTemperatureView)
                return true;
            // The control style is chosen before the range read. A device with
            // CscParameters.ColorTemperature set gets the Kelvin slider (0..10000), and any other
            // device gets the three-step control (0..2). The order matters because
            // GetColorTempRange and UpdateColorTemperature both branch on _simpControlVisible.
            if (DeviceInfoVerify() &&
                CurrenModel?.SFConfig?.ConfigInfo.CscParameters != null &&
                CurrenModel.SFConfig.ConfigInfo.CscParameters.ColorTemperature)
                SimpleVisibility(false);
            else
                SimpleVisibility(true);
            return await GetColorTempRange();
        }

        /// <summary>
        /// 获取色温范围
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetColorTempRange()
        {
            var tcs = new TaskCompletionSource<bool>();

            ColorTemperatureService.Instance.GetColorTemperatureRange(result =>
            {
                try
                {
                    if (result is { IsSuccess: true, Data: not null })
                    {
                        var data = result.Data;
                        if (data is not null)
                        {
                            // The device range is applied only to the Kelvin slider. The
                            // three-step control keeps the 0..2 set by SimpleVisibility.
                            if (_simpControlVisible != Visibility.Visible)
                            {
                                MinColorTemperature = data.MinValue;
                                MaxColorTemperature = data.MaxValue;
                            }

                            // 等待 GetColorTemp 完成
                            GetColorTemp().ContinueWith(getColorTempTask =>
                            {
                                if (getColorTempTask.IsFaulted)
                                {
                                    tcs.TrySetResult(false);
                                    return;
                                }

                                tcs.TrySetResult(getColorTempTask.Result);
                            });
                        }
                        else
                        {
                            tcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown inside the callback is handed to the awaiting caller
                    // through the completion source and rethrown at the final await.
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            // Gives up after 30 seconds with false. The service callback may still arrive later
            // and update the range and value.
            if (completedTask == timeoutTask)
            {
                return false;
            }

            return await tcs.Task;
        }

        /// <summary>
        /// 获取色温信息
        /// </summary>
        public async Task<bool> GetColorTemp()
        {
            var tcs = new TaskCompletionSource<bool>();

            ColorTemperatureService.Instance.GetColorTemperature(result =>
            {
                try
                {
                    if (result is { IsSuccess: true, Data: not null })
                    {
                        // UpdateColorTemperature converts a Kelvin reading into a step index when
                        // the three-step control is active. For example, 9300 becomes 2.
                        UpdateColorTemperature(true, result.Data.Value);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        // A failed read only switches the error view. The slider keeps its
                        // previous value.
                        UpdateColorTemperature(false);
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                return false;
            }

            return await tcs.Task;
        }

        /// <summary>
        /// 设置色温
        /// </summary>
        /// <param name="colorTemp"></param>
        public void SetColorTemperatureValue(int colorTemp)
        {
            NLogHelper.LogInfo(LogModuleType.Debug, $"开始处理色温值: {ColorTemperature} => {colorTemp};记录的色温值:{_rollBACKColorTValue}");
            // The bound value updates immediately. A device write is scheduled only when the new
            // value differs from the last confirmed value, in the same units. Example in
            // three-step mode: with confirmed index 1, choosing 1 again sends nothing, while
            // choosing 2 schedules a debounced write.
            ColorTemperature = colorTemp;
            if (_rollBACKColorTValue != colorTemp)
            {
                _colorTempDebouncer.Debounce(SetColorTemperatureImpl, colorTemp, false);
            }
        }

        /// <summary>
        /// 设置色温
        /// </summary>
        /// <param name="colorTemperature"></param>
        /// <param name="action"></param>
        private void SetColorTemperatureImpl(float colorTemperature, Action action)
        {
            NLogHelper.LogInfo(LogModuleType.Debug, $"开始处理色温值: {colorTemperature}");
            // The payload is built from _colorTemperature at send time through GetColorTempData.
            // In three-step mode this turns the index into Kelvin, so index 2 is sent as 9300. The
            // colorTemperature argument only becomes the rollback value on success.
            var data = new ColorTemperatureData() { Value = GetColorTempData() };
            ColorTemperatureService.Instance.SetColorTemperature(data, result =>
            {
                if (result is { IsSuccess: true })
                {
                    _rollBACKColorTValue = colorTemperature;

                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                    // The broadcast carries the Kelvin value that was sent, not the step index.
                    MessageCenter.Instance.Publish("DEVICE_COLORTEMPERATURE_CHANGED", new MessageEventArgs(
                        message: "DEVICE_COLORTEMPERATURE_CHANGED",
                        data: new KeyValuePair<string, int>(CurrenModel?.Sn, data.Value)
                    ), DispatcherPriority.DataBind);

                    MonitorControlTrackingUtil.TrackColorTemperature(ControlPageName.Control, CurrenModel, data.Value, true);
                }
                else
                {
                    // Moves the slider back to the last confirmed value, in the same units the
                    // slider uses.
                    ColorTemperature = _rollBACKColorTValue;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Warn);
                    MonitorControlTrackingUtil.TrackColorTemperature(ControlPageName.Control, CurrenModel, data.Value, false, result?.OriginalMessage ?? string.Empty);
                }

                // The debouncer's callback runs after either outcome has been handled.
                action?.Invoke();

            });
        }

        #endregion

        #region 黑屏测试

        /// <summary>
        /// 获取黑屏测试状态
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetBlackScreenState()
        {
            // Locks the black/normal control and shows the working view before reading.
            // UpdateBlackValue turns the control back on only after a successful state read.
            BlackControlEnable = false;
            ScreenErrorViewMode.SetWorking();

            return await GetBlackScreenModel();
        }

        private async Task<bool> GetBrightModel()
        {
            // Disables the brightness control before the mode read. Only GetBrightValue's success
            // path, through UpdateBrightnessValue, enables it again.
            BriControlEnable = false;
            int seq = _brightnessReadSeq;
            string deviceSn = CurrenModel?.Sn;
            var tcs = new TaskCompletionSource<bool>();

            BrightnessService.Instance.GetModel(result =>
            {
                try
                {
                    LogModuleType moduleType = LogModuleType.Debug;
                    NLogHelper.LogInfo(moduleType, $"[{deviceSn}] 获取亮度模式回调 capturedSeq={seq} currentSeq={_brightnessReadSeq};msg:{result?.Message}");
                    // A reply that arrives after a device switch or unload resolves as false and
                    // changes no UI state.
                    if (seq != _brightnessReadSeq)
                    {
                        tcs.TrySetResult(false);
                        LogModuleType moduleTypeDrop = LogModuleType.Debug;
                        NLogHelper.LogInfo(moduleTypeDrop, $"[{deviceSn}] 获取亮度模式回调丢弃 capturedSeq={seq} currentSeq={_brightnessReadSeq}");
                        return;
                    }

                    if (result is { IsSuccess: true })
                    {
                        var data = result.Data;

                        if (data is not null)
                        {
                            UpdateBrightModel(true, data);
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            // A success without data is treated like a failed read, so outside a
                            // manual refresh the mode falls back to MANUALLY.
                            UpdateBrightModel(false, null);
                            tcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        UpdateBrightModel(false, null);
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            // Times out after 30 seconds with false. A late callback is still checked against the
            // sequence counter before it touches the UI.
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                return false;
            }

            return await tcs.Task;
        }

        private void UpdateBrightModel(bool isSuccess, BrightnessMode mode)
        {
            // 亮度回读失败不应覆盖界面已确认的亮度模式，否则会把用户刚选择的自动模式闪回手动。
            if (!isSuccess && _manualLightReadback)
            {
                return;
            }

            LogModuleType moduleType = LogModuleType.Debug;
            NLogHelper.LogInfo(moduleType, $"{CurrenModel?.Sn} 更新亮度模式：{BrightnessModelStr}=>{mode?.AdjustModel} ;isSuccess:{isSuccess}");

            if (isSuccess)
            {
                BrightnessModelStr = mode?.AdjustModel.ToString() ?? CommonEnum.AdjustModel.MANUALLY.ToString();
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Debug, $"[{CurrenModel?.Sn}] 亮度模式回读失败，触发兜底模式 MANUALLY，capturedMode={BrightnessModelStr}");
                // Outside a manual refresh, a failed mode read falls back to MANUALLY. Through the
                // setter, this also turns the manual slider flag back on.
                BrightnessModelStr = CommonEnum.AdjustModel.MANUALLY.ToString();
            }
        }

        private async Task<bool> GetBrightValue()
        {
            // Captured before the request, so the callback can tell whether the page has moved to
            // another device in the meantime.
            int seq = _brightnessReadSeq;
            string deviceSn = CurrenModel?.Sn;
            var tcs = new TaskCompletionSource<bool>();

            BrightnessService.Instance.GetScreenBrightness(result =>
            {
                LogModuleType moduleType = LogModuleType.Debug;
                NLogHelper.LogInfo(moduleType, $"[{deviceSn}] 获取亮度回调 capturedSeq={seq} currentSeq={_brightnessReadSeq};msg:{result?.Message}");
                // This stale-reply check runs outside the try block. Only the update logic below
                // is covered by the exception handoff.
                if (seq != _brightnessReadSeq)
                {
                    tcs.TrySetResult(false);
                    LogModuleType moduleTypeDrop = LogModuleType.Debug;
                    NLogHelper.LogInfo(moduleTypeDrop, $"[{deviceSn}] 获取亮度回调丢弃 capturedSeq={seq} currentSeq={_brightnessReadSeq}");
                    return;
                }

                try
                {
                    if (result is { IsSuccess: true, Data: not null })
                    {
                        // Success updates the slider, rollback value, error view and enabled
                        // state. The value is then broadcast so other pages showing the same
                        // device stay in step.
                        UpdateBrightnessValue(true, result.Data.Ratio);
                        // 亮度调节属于所有设备的"公用属性"，回读亮度也应同步其他同类页面。
                        MessageCenter.Instance.Publish("DEVICE_BRIGHTNESS_CHANGED", new MessageEventArgs(
                            message: "DEVICE_BRIGHTNESS_CHANGED",
                            data: new KeyValuePair<string, int>(CurrenModel?.Sn, (int)result.Data.Ratio)
                        ), DispatcherPriority.DataBind);
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        // During a manual refresh, a failed read leaves the error view and control
                        // state untouched. LightReadBackAsync then re-enables the control and
                        // shows the toast.
                        if (_manualLightReadback)
                        {
                            tcs.TrySetResult(false);
                        }
                        else
                        {
                            // During an automatic load, a failed read shows the fail view and
                            // keeps the slider locked.
                            BriErrorViewMode.SetFail();
                            BriControlEnable = false;
                            tcs.TrySetResult(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                return false;
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Both branches take the given value as the new slider value and rollback value. Only the
        /// error view and the enabled state differ between them.
        /// </summary>
        private void UpdateBrightnessValue(bool iSSuccess, float value)
        {
            LogModuleType moduleType = LogModuleType.Debug;
            NLogHelper.LogInfo(moduleType, $"{CurrenModel?.Sn} 更新亮度：{BrightnessValue} => {value} ;isSuccess:{iSSuccess}");

            if (iSSuccess)
            {
                BriErrorViewMode.SetSuccess();
                BrightnessValue = value;
                BriControlEnable = true;
                RollBACKBrightValue = value;
            }
            else
            {
                BriErrorViewMode.SetFail();
                BrightnessValue = value;
                BriControlEnable = false;
                RollBACKBrightValue = value;
            }
        }

        private async Task SetBrightnessModel(BrightnessMode model)
        {
            // The SetModel request is not awaited, and its callback only shows a success or
            // failure toast.
            BrightnessService.Instance.SetModel(model, result =>
            {
                if (result is not { IsSuccess: true })
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Warn);
                    return;
                }

                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
            });

            // For MANUALLY, the brightness value is read right after the mode request is issued,
            // not after its confirmation, so the slider picks up the device's current value. Other
            // modes trigger no read.
            if (model.AdjustModel == CommonEnum.AdjustModel.MANUALLY)
            {
                NLogHelper.LogInfo(LogModuleType.Debug, CurrenModel?.Sn + " 设置亮度模式，手动模式主动获取亮度");

                await GetBrightValue();
            }
        }

        #endregion

        #region 色温

        /// <summary>
        /// The 6500 default only applies when no value is passed, which happens on the failure
        /// call, and that branch does not use it.
        /// </summary>
        private void UpdateColorTemperature(bool iSSuccess, int data = 6500)
        {
            LogModuleType moduleType = LogModuleType.Debug;
            NLogHelper.LogInfo(moduleType, $"{CurrenModel?.Sn} 更新色温：{ColorTemperature} => {data} ;isSuccess:{iSSuccess}");
            if (iSSuccess)
            {
                ColorTempErrorViewMode.SetSuccess();

                // The rollback value is stored in the same units as ColorTemperature. For example,
                // a 6500 K reading in three-step mode stores index 1 in both.
                if (_simpControlVisible == Visibility.Visible)
                {
                    ColorTemperature = ConvertSimpleTempUI(data);
                    _rollBACKColorTValue = ColorTemperature;
                }
                else
                {
                    ColorTemperature = data;
                    _rollBACKColorTValue = ColorTemperature;
                }
            }
            else
            {
                ColorTempErrorViewMode.SetFail();
            }
        }

        /// <summary>
        /// Maps Kelvin to a three-step index: 4700 gives 0, 6500 gives 1 and 9300 gives 2. Any
        /// other reading, such as 5000, falls to the middle step 1.
        /// </summary>
        private int ConvertSimpleTempUI(int data)
        {
            switch (data)
            {
                case 4700:
                    return 0;
                case 6500:
                    return 1;
                case 9300:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Inverse of ConvertSimpleTempUI. An index outside 0..2 sends 6500.
        /// </summary>
        private int ConvertUISimpleTemp(int data)
        {
            switch (data)
            {
                case 0:
                    return 4700;
                case 1:
                    return 6500;
                case 2:
                    return 9300;
                default:
                    return 6500;
            }
        }

        /// <summary>
        /// Gives the Kelvin value to send. In three-step mode the stored index is converted, and on
        /// the Kelvin slider the stored value is sent as is.
        /// </summary>
        private int GetColorTempData()
        {
            if (_simpControlVisible == Visibility.Visible)
            {
                return ConvertUISimpleTemp((int)_colorTemperature);
            }
            else
            {
                return (int)_colorTemperature;
            }
        }

        /// <summary>
        /// Switches between the two color temperature controls and resets the slider range to
        /// match: 0..2 for the three-step control, 0..10000 for the Kelvin slider.
        /// </summary>
        private void SimpleVisibility(bool isShow)
        {
            if (isShow)
            {
                SimpControlVisible = Visibility.Visible;
                MinColorTemperature = 0;
                MaxColorTemperature = 2;
                NomalControlVisible = Visibility.Collapsed;
            }
            else
            {
                SimpControlVisible = Visibility.Collapsed;
                MinColorTemperature = 0;
                MaxColorTemperature = 10000;
                NomalControlVisible = Visibility.Visible;
            }
        }

        /// <summary>
        /// True when the current device has both an SFConfig and a ConfigInfo. It guards the
        /// CscParameters lookup in GetColorTemperatureData.
        /// </summary>
        private bool DeviceInfoVerify()
        {
            var result = false;
            if (CurrenModel?.SFConfig != null && CurrenModel.SFConfig.ConfigInfo != null)
                result = true;
            return result;
        }

        #endregion

        #region 黑屏测试

        private void SetBlackValueCommand(object obj)
        {
            SetBlackScreenValue();
        }

        /// <summary>
        /// 读取黑屏测试状态
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetBlackScreenModel()
        {
            // Reads whether the screen state is manual or timed. A success without data, or a
            // failed request, is reported to UpdateBlackScreenModel as a failure.
            var tcs = new TaskCompletionSource<bool>();

            ScreenStatusService.Instance.GetModel(result =>
            {
                try
                {
                    if (result is { IsSuccess: true })
                    {
                        var data = result.Data;

                        if (data is not null)
                        {
                            UpdateBlackScreenModel(true, data.AdjustModel);
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            UpdateBlackScreenModel(false, CommonEnum.AdjustModel.MANUALLY);
                            tcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        UpdateBlackScreenModel(false, CommonEnum.AdjustModel.MANUALLY);
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            // Times out after 30 seconds with false. A late callback can still update the toggles
            // afterwards.
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                return false;
            }

            return await tcs.Task;
        }

        /// <summary>
        /// On success, MANUALLY enables manual control and clears the automatic flag. TIMING only
        /// sets the automatic flag and leaves the manual enable untouched. Any other mode clears
        /// the automatic flag. On failure, only the error view changes.
        /// </summary>
        private void UpdateBlackScreenModel(bool iSSuccess, CommonEnum.AdjustModel mode)
        {
            if (iSSuccess)
            {
                switch (mode)
                {
                    case CommonEnum.AdjustModel.MANUALLY:
                        ScreenStateManualEnable = true;
                        ScreenStateAutoState = false;
                        break;
                    case CommonEnum.AdjustModel.TIMING:
                        ScreenStateAutoState = true;
                        break;
                    default:
                        ScreenStateAutoState = false;
                        break;
                }
            }
            else
            {
                ScreenErrorViewMode.SetFail();
            }
        }

        /// <summary>
        /// 读取黑屏测试值 
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetBlackScreenValue()
        {
            var tcs = new TaskCompletionSource<bool>();

            // The device is captured by reference. The request goes to that device, and the
            // callback compares it with the current one.
            DeviceModel device = CurrenModel;
            // With no current device, the method returns false without sending a request.
            if (device is null)
                return false;
            ScreenStatusService.Instance.GetScreenState(device, result =>
            {
                try
                {
                    // A reply for a device that is no longer selected resolves as false and leaves
                    // the toggles alone.
                    if (!ReferenceEquals(CurrenModel, device))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    if (result is { IsSuccess: true })
                    {
                        var data = result.Data;

                        if (data is not null)
                        {
                            UpdateBlackValue(true, data.Status);
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            UpdateBlackValue(false, string.Empty);
                            tcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        UpdateBlackValue(false, string.Empty);
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            // Times out after 30 seconds with false, with no UI change of its own.
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                return false;
            }

            return await tcs.Task;
        }

        private void UpdateBlackValue(bool iSSuccess, string value)
        {
            if (iSSuccess)
            {
                ScreenErrorViewMode.SetSuccess();
                // The status is compared with the upper-cased enum name, NORMAL. Any other string
                // selects Black and clears Normal.
                NormalChecked = value == CommonEnum.StatusModel.Normal.ToString().ToUpper() ? true : false;
                BlackChecked = !NormalChecked;
                BlackControlEnable = true;
            }
            else
            {
                ScreenErrorViewMode.SetFail();
                BlackChecked = value == CommonEnum.StatusModel.Normal.ToString().ToUpper() ? true : false;
                NormalChecked = !BlackChecked;
                // On a failed read the control stays disabled and the fail view is shown.
                BlackControlEnable = false;
            }
        }

        /// <summary>
        /// Requests the opposite of the current mode. When the screen is in automatic mode, the
        /// request is MANUALLY; otherwise it is TIMING.
        /// </summary>
        private async Task SetScreenInfo()
        {
            ScreenStatusMode screenMode = new ScreenStatusMode();
            if (ScreenStateAutoState)
            {
                screenMode.AdjustModel = CommonEnum.AdjustModel.MANUALLY;
            }
            else
            {
                screenMode.AdjustModel = CommonEnum.AdjustModel.TIMING;
            }

            await SetBlackScreenModel(screenMode);
        }

        private async Task SetBlackScreenModel(brireria.Core.Device.Control.ScreenStatus.Model.ScreenStatusMode model)
        {
            // The callback updates ScreenStateAutoState only after a confirmed success. A failure
            // leaves the toggle as it was and shows a warning.
            ScreenStatusService.Instance.SetModel(model, result =>
            {
                if (result is not { IsSuccess: true })
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Warn);
                    return;
                }

                ScreenStateAutoState = model.AdjustModel == CommonEnum.AdjustModel.TIMING;
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
            });

            // For MANUALLY, the screen state is read right after the request is issued. A TIMING
            // request triggers no read.
            if (model.AdjustModel == CommonEnum.AdjustModel.MANUALLY)
            {
                //设置完之后再读取数据
                await GetBlackScreenValue();
            }
        }

        private void SetBlackScreenValue()
        {
            // Without a current device, nothing is sent.
            if (CurrenModel is not { } device)
                return;

            brireria.Core.Device.Control.ScreenStatus.Model.ScreenStatusData data =
                new brireria.Core.Device.Control.ScreenStatus.Model.ScreenStatusData();
            // The requested status follows the Normal radio button. NORMAL is sent when it is
            // checked, BLACK otherwise.
            if (_normalChecked)
            {
                data.Status =
                    CommonEnum.StatusModel.Normal.ToString()
                    .ToUpper();
            }
            else
            {
                data.Status =
                    CommonEnum.StatusModel.Black.ToString()
                    .ToUpper();
            }

            ScreenStatusService.Instance.SetScreenState(device, data, result =>
            {
                try
                {
                    var success = result is { IsSuccess: true };
                    // The outcome is tracked before any check, so both successes and failures are
                    // recorded.
                    MonitorControlTrackingUtil.TrackScreenStatus(ControlPageName.Control, device, data, success, result?.OriginalMessage ?? string.Empty);
                    if (!success)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetFailedTip"), ResultType.Warn);
                        return;
                    }

                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);

                    // After a success, the state is read back only if the same device is still
                    // selected.
                    if (!ReferenceEquals(CurrenModel, device))
                    {
                        return;
                    }

                    _ = ReadBackAfterSetAsync(device);
                }
                catch (Exception ex)
                {
                    // An exception in the callback is logged rather than thrown, so it does not
                    // reach the service's callback thread.
                    NLogHelper.LogError(LogModuleType.Debug, device.Sn + " picture screen state set callback failed", ex);
                }
            });
        }

        /// <summary>
        /// Checks again that the device is still selected, then rereads its screen state. Failures
        /// are logged and not rethrown.
        /// </summary>
        private async Task ReadBackAfterSetAsync(DeviceModel device)
        {
            try
            {
                if (!ReferenceEquals(CurrenModel, device))
                {
                    return;
                }

                await GetBlackScreenValue();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Debug, device.Sn + " picture screen state readback after set failed", ex);
            }
        }

        #endregion

        private void OnTimeBrightCommand(object obj)
        {
            ShowOnTimeBrightView();
        }

        /// <summary>
        /// Builds a new dialog and loads its data from its own view model. The view's DataContext
        /// must be a TimeBrightnessSetVM, or the cast throws. ShowDialog blocks until the user
        /// closes the window.
        /// </summary>
        private void ShowOnTimeBrightView(Action confirmAction = null)
        {
            _timeBrightnessView = new TimeBrightnessSetView();
            if (confirmAction is not null) _timeBrightnessView.ConfirmAction = confirmAction;
            _timeBrightnessVM = (TimeBrightnessSetVM)_timeBrightnessView.DataContext;
            _timeBrightnessVM.LoadData();
            _timeBrightnessView.ShowDialog();
        }

        private void EnvironmentBrightnessCommand(object obj)
        {
            ShowEnvironmentBrightnessView();
        }
        /// <summary>
        /// Same pattern for the ambient-brightness dialog. The view's DataContext must be a
        /// BrightnessMappingTableVM.
        /// </summary>
        private void ShowEnvironmentBrightnessView(Action confirmAction = null)
        {
            _environmentBrightView = new BrightnessMappingTableView();
            if (confirmAction is not null) _environmentBrightView.ConfirmAction = confirmAction;
            _environmentBrightVM = (BrightnessMappingTableVM)_environmentBrightView.DataContext;
            _environmentBrightVM.LoadData();
            _environmentBrightView.ShowDialog();
        }

        private void AutoScreentCommand(object obj)
        {
            ShowAutoScreentView(() =>
            {
                ScreenStateAutoState = true;
            });
        }
        /// <summary>
        /// Same pattern for the screen-state schedule dialog. The view's DataContext must be a
        /// ScreenStateTimeSetVM.
        /// </summary>
        private void ShowAutoScreentView(Action confirmAction = null)
        {
            _autoScreenStatusView = new ScreenStateTimeSetView();
            if (confirmAction is not null) _autoScreenStatusView.ConfirmAction = confirmAction;
            _autoScreenStatusVM = (ScreenStateTimeSetVM)_autoScreenStatusView.DataContext;
            _autoScreenStatusVM.LoadData();
            _autoScreenStatusView.ShowDialog();
        }

        #region 音量

        public bool IsSupportVolume
        {
            get => _isSupportVolume;
            set => SetProperty(ref _isSupportVolume, value);
        }

        public bool IsHdmiSourceVolumeSupportAdjustment
        {
            get => _isHdmiSourceVolumeSupportAdjustment;
            set => SetProperty(ref _isHdmiSourceVolumeSupportAdjustment, value);
        }

        public double AudioValue
        {
            // Stored and returned truncated to int. For example, 33.9 from the slider becomes 33.
            get { return (int)_audioValue; }
            set
            {
                SetProperty(ref _audioValue, (int)value);
            }
        }

        public double AudioValueBack
        {
            get { return (int)_audioValueBack; }
            set
            {
                SetProperty(ref _audioValueBack, (int)value);
            }
        }

        /// <summary>
        /// A new command object is built on each get. Its parameter is ignored.
        /// </summary>
        public ICommand AudioChangeCommand => new DelegateCommand<object>(OnValueChangeCommand, arg => true);

        public void OnValueChangeCommand(object obj)
        {
            NLogHelper.LogDebug($"设置音量:{AudioValue}");
            // Sends the slider value, truncated to int, through the 400 ms volume debouncer.
            _setVolumnValueDebouncer.Debounce(SetAudioValue, (int)AudioValue, true);
        }

        private async Task<bool> GetAudioValue()
        {
            // Volume support comes from the device config, and a missing config counts as
            // unsupported. The HDMI adjustability flag is refreshed alongside it.
            IsSupportVolume = CurrenModel?.SFConfig?.ConfigInfo.Voice ?? false;
            UpdateHdmiSourceVolumeSupportAdjustment();
            NLogHelper.LogDebug($"{CurrenModel?.Sn}是否支持音量:{IsSupportVolume}");
            if (!IsSupportVolume)
            {
                // An unsupported device counts as a successful read, so VolumeLoadType ends as
                // Normal.
                return true;
            }

            var tcs = new TaskCompletionSource<bool>();
            PlayControlService.Instance.GetVolume(result =>
            {
                try
                {
                    if (result is { IsSuccess: true })
                    {
                        var data = result.Data;

                        if (data is not null)
                        {
                            NLogHelper.LogDebug($"获取音量成功:{data.Ratio}");
                            // A successful read sets both the slider and the rollback value, then
                            // broadcasts the volume for the device Sn.
                            AudioValue = AudioValueBack = (int)data.Ratio;
                            MessageCenter.Instance.Publish("DEVICE_AUDIO_CHANGED", new MessageEventArgs(
                                message: "DEVICE_AUDIO_CHANGED",
                                data: new KeyValuePair<string, int>(CurrenModel?.Sn, (int)data.Ratio)
                            ), DispatcherPriority.DataBind);
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            NLogHelper.LogDebug("获取音量失败:");
                            // A failed read puts the slider at 0 but keeps the rollback value.
                            AudioValue = 0;
                            tcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        NLogHelper.LogDebug("获取音量失败:");
                        AudioValue = 0;
                        tcs.TrySetResult(false);
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // 添加超时控制
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);

            if (completedTask == timeoutTask)
            {
                ColorTempErrorViewMode.SetFail();
                return false;
            }

            return await tcs.Task;
        }

        private void SetAudioValue(int audioValue, Action action)
        {
            // Shows the requested volume on the slider immediately. On failure the callback
            // restores the rollback value.
            AudioValue = audioValue;
            PlayControlService.Instance.SetVolume(audioValue, result =>
            {
                // The debouncer's callback runs first, before the result is handled.
                action?.Invoke();
                string message = ResourceDictionaryManager.GetResource("Volume_SetFail");
                if (result is not null)
                {
                    if (result.IsSuccess)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"), ResultType.Success);
                        // On success, the current slider field becomes the new rollback value, and
                        // that same value is broadcast.
                        _audioValueBack = _audioValue;
                        MessageCenter.Instance.Publish("DEVICE_AUDIO_CHANGED", new MessageEventArgs(
                            message: "DEVICE_AUDIO_CHANGED",
                            data: new KeyValuePair<string, int>(CurrenModel?.Sn, (int)_audioValue)
                        ), DispatcherPriority.DataBind);

                        MonitorControlTrackingUtil.TrackVolume(ControlPageName.Control, CurrenModel, audioValue, true);
                        return;
                    }

                    // Code 37 only changes the warning text. The slider is reverted in every
                    // failure case.
                    if (result.Code == 37)
                    {
                        //37同步失败，需要提示客户Lora进行同步后操作
                        message = ResourceDictionaryManager.GetResource("Lora_SyncTip");
                    }
                }

                // A null result or any failure moves the slider back to the last confirmed volume.
                AudioValue = _audioValueBack;
                ResultBox.Instance.ShowResult(message, ResultType.Warn);
                MonitorControlTrackingUtil.TrackVolume(ControlPageName.Control, CurrenModel, audioValue, false, result?.OriginalMessage ?? string.Empty);
            });
        }

        private void UpdateHdmiSourceVolumeSupportAdjustment()
        {
            // Defaults to true when the device config or its Volume section is missing.
            IsHdmiSourceVolumeSupportAdjustment = CurrenModel?.SFConfig?.ConfigInfo.Volume?.HDMISourceVolumeSupportAdjustment ?? true;
        }

        #endregion

        private void SubscribeDeviceValueChanged()
        {
            // Listens on the _SCREENSHOT topics, while this class publishes topics without that
            // suffix. Its own broadcasts therefore do not come back through these handlers.
            MessageCenter.Instance.Subscribe("DEVICE_BRIGHTNESS_CHANGED_SCREENSHOT", DeviceBrightnessChanged, false, DispatcherPriority.DataBind);
            MessageCenter.Instance.Subscribe("DEVICE_AUDIO_CHANGED_SCREENSHOT", DeviceAudioChanged, false, DispatcherPriority.DataBind);
            MessageCenter.Instance.Subscribe("DEVICE_COLORTEMPERATURE_CHANGED_SCREENSHOT", DeviceColortemperatureChanged, false, DispatcherPriority.DataBind);
        }

        private void UnSubscribeDeviceValueChanged()
        {
            MessageCenter.Instance.Unsubscribe("DEVICE_BRIGHTNESS_CHANGED_SCREENSHOT", DeviceBrightnessChanged);
            MessageCenter.Instance.Unsubscribe("DEVICE_AUDIO_CHANGED_SCREENSHOT", DeviceAudioChanged);
            MessageCenter.Instance.Unsubscribe("DEVICE_COLORTEMPERATURE_CHANGED_SCREENSHOT", DeviceColortemperatureChanged);
        }

        /// <summary>
        /// Applies a brightness broadcast only when it is for the current device's Sn. The setter
        /// truncates the value to a whole number.
        /// </summary>
        private void DeviceBrightnessChanged(object data, MessageEventArgs message)
        {
            if (message.Data is KeyValuePair<string, int> d)
            {
                if (d.Key == CurrenModel?.Sn)
                {
                    BrightnessValue = d.Value;
                }
            }
        }

        private void DeviceAudioChanged(object data, MessageEventArgs message)
        {
            if (message.Data is KeyValuePair<string, int> d)
            {
                if (d.Key == CurrenModel?.Sn)
                {
                    AudioValue = d.Value;
                }
            }
        }

        /// <summary>
        /// Color temperature broadcasts go through UpdateColorTemperature, so a Kelvin value is
        /// converted to a step index when the three-step control is active.
        /// </summary>
        private void DeviceColortemperatureChanged(object data, MessageEventArgs message)
        {
            if (message.Data is KeyValuePair<string, int> d)
            {
                if (d.Key == CurrenModel?.Sn)
                {
                    UpdateColorTemperature(true, d.Value);
                }
            }
        }

        public override void OnUnLoad()
        {
            // Drops the message subscriptions and bumps the brightness sequence. Any brightness
            // reply still in flight then resolves as false without touching the UI.
            UnSubscribeDeviceValueChanged();
            _brightnessReadSeq++;
            LogModuleType moduleType = LogModuleType.Debug;
            NLogHelper.LogInfo(moduleType, $"[{CurrenModel?.Sn}] ControlPictureViewModel unload, invalidate brightness readback seq={_brightnessReadSeq}");
            base.OnUnLoad();
        }

        #region 图像源模式

        /// <summary>
        /// 图像源模式 auto or adaptive
        /// </summary>
        public bool IsAdaptiveMode
        {
            get { return _isdaptiveMode; }
            set { SetProperty(ref _isdaptiveMode, value); }
        }

        #endregion

        #region 解码模式

        private async Task<bool> GetSwitchCustomVideoSourceMode()
        {
            NLogHelper.LogDebug(LogModuleType.Control, "GetSwitchCustomVideoSourceMode start");
            // Devices without the CustomVideoSourceModeSwitching capability clear the flag and
            // count as a successful read, so no request is sent.
            if (!(CurrenModel?.SFConfig?.ConfigInfo.Resolution.CustomVideoSourceModeSwitching ?? false))
            {
                IsAdaptiveMode=false;
                return true;
            }
            var response =  await VideoSourceService.Instance.GetVideoSouthModeAsync();
            // A Data value of exactly 2 sets IsAdaptiveMode, and any other value clears it. The
            // method's result is the response's IsSuccess.
            IsAdaptiveMode = response.Data==2;
            return response.IsSuccess;
        }

        #endregion
    }
}
