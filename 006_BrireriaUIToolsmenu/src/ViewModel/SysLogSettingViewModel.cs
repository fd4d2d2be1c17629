/*
 * Edits the system log configuration through LogService. When the view's Loaded command fires, the
 * window is kept and the current settings are fetched asynchronously and copied into bindable
 * properties. Confirm rebuilds the mode string from the two checkboxes, validates the level and
 * sizes, then sends a SetSysLogConfigPara and shows the outcome in a ResultBox. The device picked
 * in the tree is tracked separately in CurrentDeviceModel. Confirm can run without a prior load,
 * in which case it submits only what the user typed.
 */
using Brireria.Bll.Device.Log;
using Brireria.Bll.Model.Device;
using Newtonsoft.Json;
using Brireria.Core.Device.Log.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public class SysLogSettingViewModel : UiDeviceSelectedViewModel
    {
        private DeviceModel _currentDeviceModel;
        private int _batchCount = 0;
        public string _sn;

        private Window _win;

        private bool _isOperateComplete = false;

        /// <summary>
        /// 当前设备
        /// </summary>
        public DeviceModel CurrentDeviceModel
        {
            get =>
                _currentDeviceModel;
            set =>
                SetProperty(ref _currentDeviceModel, value);
        }

        /// <summary>
        /// 设备切换
        /// </summary>
        /// <param name="model"></param>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Only device nodes replace CurrentDeviceModel; selecting any other tree node keeps
            // the previously chosen device.
            if (model is TreeDeviceItemModel deviceItemModel)
            {
                NLogHelper.LogDebug("设备切换为" + deviceItemModel.Name);
                CurrentDeviceModel = deviceItemModel.DeviceModel;
            }
            else
            {
                NLogHelper.LogDebug("非设备不处理");
            }
        }

        /// <summary>
        /// Starts as a blank MemberValue rather than null, so Level is non-null until a loaded
        /// config picks an entry; a lookup that finds no match sets it to null.
        /// </summary>
        private MemberValue _level = new MemberValue();

        public SysLogSettingViewModel() : base(false)
        {
            // All three commands can always execute; Loaded and Cancel treat their parameter as
            // the hosting Window.
            Loaded = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnLoad, (arg) => { return true; });
            ConfirmCmd = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnConfirm, (arg) => { return true; });
            CancelCmd = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnCancel, (arg) => { return true; });
            _levelList = new ObservableCollection<MemberValue>(GetSysLogLevel());
        }

        /// <summary>
        /// Builds the seven log levels. Svalue is the single-letter code sent in the set request
        /// and matched against loaded configs, and Member is the localized label shown in the list,
        /// ordered from detailed to silent.
        /// </summary>
        public ObservableCollection<MemberValue> GetSysLogLevel()
        {
            var model = new ObservableCollection<MemberValue>
            {
                new MemberValue() { Member = $"V({ResourceDictionaryManager.GetResource("TX_Detailed")})", Svalue = "V" },
                new MemberValue() { Member = $"D({ResourceDictionaryManager.GetResource("TX_Debugging")})", Svalue = "D" },
                new MemberValue() { Member = $"I({ResourceDictionaryManager.GetResource("TX_Info")})", Svalue = "I" },
                new MemberValue() { Member = $"W({ResourceDictionaryManager.GetResource("DialogTitle_Warning")})", Svalue = "W" },
                new MemberValue() { Member = $"E({ResourceDictionaryManager.GetResource("DialogTitle_Error")})", Svalue = "E" },
                new MemberValue() { Member = $"F({ResourceDictionaryManager.GetResource("TX_FatalError")})", Svalue = "F" },
                new MemberValue() { Member = $"S({ResourceDictionaryManager.GetResource("TX_Silent")})", Svalue = "S" },
            };
            return model;
        }


        public ICommand ConfirmCmd { get; set; }
        public ICommand CancelCmd { get; set; }
        public ICommand Loaded { get; set; }

        /// <summary>
        /// Returns true only when SFConfig, its ZipRunningLog and the nullable sysLog flag are all
        /// present and sysLog is true; any missing piece counts as unsupported.
        /// </summary>
        private bool IsSupport(DeviceModel screenProtoModel)
        {
            if (screenProtoModel.SFConfig == null || screenProtoModel.SFConfig.ConfigInfo.ZipRunningLog == null)
            {
                return false;
            }
            if (screenProtoModel.SFConfig.ConfigInfo.ZipRunningLog.sysLog != null)
            {
                return (bool)screenProtoModel.SFConfig.ConfigInfo.ZipRunningLog.sysLog;
            }
            return false;
        }

        /// <summary>
        /// When validation fails, nothing is sent and no message is shown.
        /// </summary>
        public void OnConfirm(object obj)
        {
            if (CheckUserInput())
            {
                SetSysLogSetting();
            }
        }

        public void OnCancel(object obj)
        {
            if (obj != null)
            {
                (obj as Window).Close();
            }
        }

        /// <summary>
        /// Stores the window when one is passed, then requests the current settings, whose reply
        /// fills the form through setproperty.
        /// </summary>
        public void OnLoad(object obj)
        {
            if (obj != null)
            {
                var win = obj as Window;
                _win = win;
            }
            GetSysLogSetting();
        }

        /// <summary>
        /// Copies a fetched config into the form; a null config leaves every field unchanged.
        /// </summary>
        private void setproperty(SysLogConfigPara config)
        {
            if (config == null)
            {
                return;
            }
            BasePath = config.BasePath;
            Mode = config.Mode;
            // The checkboxes are only ever set here, never cleared, so a box that is already
            // checked stays checked even if the loaded mode omits it.
            if (Mode.Contains("android"))
            {
                IsAndroidChecked = true;
            }
            if (Mode.Contains("kernel"))
            {
                IsKernalChecked = true;
            }
            // Matches by the single-letter code; a code outside the seven listed levels makes
            // Level null, which CheckUserInput then rejects.
            Level = LevelList.FirstOrDefault(t => t.Svalue == config.Level);
            TotalLimitSize = config.TotalLimitSize;
            SingleLimitSize = config.SingleLimitSize;
        }

        /// <summary>
        /// Has a side effect as well as validating: Mode is rewritten from the checkboxes on every
        /// call, even when a later check fails.
        /// </summary>
        private bool CheckUserInput()
        {
            Mode = "";
            if (IsAndroidChecked)
            {
                Mode = "android";
            }
            if (IsKernalChecked)
            {
                Mode = "kernel";
            }
            // Both boxes checked gives "android,kernel", the form setproperty reads back with
            // Contains; one box gives just that word, and none leaves Mode empty, so validation
            // fails.
            if (IsKernalChecked && IsAndroidChecked)
            {
                Mode = "android,kernel";
            }
            if (Mode == "")
            {
                return false;
            }
            if (Level == null || Level.Svalue == "")
            {
                return false;
            }

            // Each size may be at most 1024, and the single limit may not exceed the total; for
            // example, total 512 with single 600 is rejected, while total 1024 with single 512
            // passes.
            if (TotalLimitSize > 1024)
            {
                return false;
            }
            if (SingleLimitSize > 1024)
            {
                return false;
            }
            if (SingleLimitSize > TotalLimitSize)
            {
                return false;
            }
            return true;
        }

        private void GetSysLogSetting()
        {

            // The reply arrives through the callback. Only a successful result touches the form; a
            // failure is logged and the fields keep their current values.
            LogService.Instance.GetSysLogConfig((result) =>
            {
                if (result.IsSuccess)
                {
                    NLogHelper.LogDebug("获取日志配置成功");
                    var model = result.Data;
                    setproperty(model);
                }
                else
                {
                    NLogHelper.LogDebug("获取日志配置失败");
                }
            });
        }

        /// <summary>
        /// Relies on CheckUserInput having passed, which guarantees Level is non-null before Svalue
        /// is read.
        /// </summary>
        private void SetSysLogSetting()
        {
            SetSysLogConfigPara param = new SetSysLogConfigPara
            {
                BasePath = BasePath,
                Mode = Mode,
                Level = Level.Svalue,
                TotalLimitSize = TotalLimitSize,
                SingleLimitSize = SingleLimitSize,
            };

            LogService.Instance.SetSysLogConfig(param, (result) =>
            {
                //埋点日志
                SettingsTrackingHelper.TrackResult(SettingsOperationType.更改日志设置, result.IsSuccess);
                // The operation is recorded with its success flag before either outcome is shown,
                // and success and failure each get their own localized ResultBox message.
                if (result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置日志配置成功");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("SysLog_SetSuccess"), ResultType.Success);
                }
                else
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("SysLog_SetFail"), ResultType.Fail);
                    NLogHelper.LogDebug("设置日志配置失败");
                }
            });
        }


        /// <summary>
        /// Passed through unchanged between the loaded config and the set request; no check is
        /// applied to it.
        /// </summary>
        private string _basePath;

        public string BasePath
        {
            get => _basePath;
            set => SetProperty(ref _basePath, value);
        }

        private string _mode;

        public string Mode
        {
            get => _mode;
            set => SetProperty(ref _mode, value);
        }


        private ObservableCollection<MemberValue> _levelList;

        public ObservableCollection<MemberValue> LevelList
        {
            get => _levelList;
            set => SetProperty(ref _levelList, value);
        }

        public MemberValue Level
        {
            get => _level;
            set => SetProperty(ref _level, value);
        }

        /// <summary>
        /// Both size limits are plain integers whose upper bound of 1024 is enforced only when the
        /// user confirms.
        /// </summary>
        private int _totalLimitSize;

        public int TotalLimitSize
        {
            get => _totalLimitSize;
            set => SetProperty(ref _totalLimitSize, value);
        }

        private int _singleLimitSize;

        public int SingleLimitSize
        {
            get => _singleLimitSize;
            set => SetProperty(ref _singleLimitSize, value);
        }

        private bool _isAndroidChecked;

        public bool IsAndroidChecked
        {
            get => _isAndroidChecked;
            set => SetProperty(ref _isAndroidChecked, value);
        }


        private bool _isKernalChecked;

        public bool IsKernalChecked
        {
            get => _isKernalChecked;
            set => SetProperty(ref _isKernalChecked, value);
        }
    }
}
