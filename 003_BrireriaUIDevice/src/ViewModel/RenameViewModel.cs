/*
 * Backs a rename dialog for one device: the alias is bound two ways, checked locally against a
 * byte limit and an allowed-character pattern, and sent to DeviceListService only when the device
 * is online and the name is not made of symbols alone. Validation runs through IDataErrorInfo,
 * whose indexer also sets IsConfirm and so enables or disables ConfirmCmd. OnLoaded must run
 * before that character check takes effect, because it sets isModified. The rename result comes
 * back through OnEventOccure, which reports it to tracking, shows a result box and, on success,
 * closes the window captured in OnConfirm.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.Helper;

namespace Brireria.UI.Device.ViewModel
{
    public class RenameViewModel : UiDeviceSelectedViewModel, INotifyPropertyChanged, IDataErrorInfo
    {
        private DeviceModel _deviceModel;
        private Window _window;
        /// <summary>
        /// Stays false until OnLoaded runs; while false the indexer skips the character check and
        /// enables confirm, so the initial text shows no error.
        /// </summary>
        private bool isModified = false;
        private string _alias;
        private bool _isConfirm;
        /// <summary>
        /// Error text returned for an invalid Alias, built once when the view model is created from
        /// two resource strings joined by a newline and an indent.
        /// </summary>
        private string _supportedSymbolsTip = string.Format("{0}\n    {1}", ResourceDictionaryManager.GetResource("Device_RenameTip4"), ResourceDictionaryManager.GetResource("Device_RenameTip3"));

        public string Alias
        {
            get { return _alias; }
            set
            {
                try
                {
                    // Any value whose trimmed UTF-8 form exceeds 32 bytes is dropped by returning
                    // early, so the old alias stays; e.g. ten Chinese characters (3 bytes each, 30
                    // bytes) are accepted, eleven (33 bytes) are not.
                    if (System.Text.Encoding.UTF8.GetBytes(value.Trim()).Length > 32)
                    {
                        return;
                    }
                }
                catch
                {
                }
                // A null value makes Trim throw; the empty catch swallows that, and null is then
                // stored.
                SetProperty(ref _alias, value);
            }
        }
        /// <summary>
        /// Setting it also raises change notice for ConfirmCmd and calls RaiseCanExecuteChanged,
        /// since the command's can-execute predicate reads IsConfirm and would not be re-queried
        /// otherwise.
        /// </summary>
        public bool IsConfirm { get => _isConfirm; set
            {
                SetProperty(ref _isConfirm, value);
                NotifyPropertyChanged("IsConfirm");
                NotifyPropertyChanged("ConfirmCmd");
                (ConfirmCmd as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            }
        }

        public string SupportedSymbolsTip
        {
            get { return _supportedSymbolsTip; }
            set { SetProperty(ref _supportedSymbolsTip, value); }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        public System.Windows.Input.ICommand ConfirmCmd { get; set; }
        /// <summary>
        /// 取消命令
        /// </summary>
        public System.Windows.Input.ICommand CancelCmd { get; set; }
        /// <summary>
        /// 页面关闭执行命令
        /// </summary>
        public DelegateCommand<object> CloseCommand { private set; get; }

        /// <summary>
        /// 页面加载
        /// </summary>
        public System.Windows.Input.ICommand Loaded { get; set; }

        /// <summary>
        /// Reloads the alias from the device model and turns on the character check; runs from the
        /// Loaded command.
        /// </summary>
        public void OnLoaded(object obj)
        {
            this.Alias = _deviceModel.AliasName;
            this.isModified = true;
        }

        /// <summary>
        /// With this constructor the instance has no device model and no commands.
        /// </summary>
        public RenameViewModel()
            : base(false)
        {
        }
        public RenameViewModel(DeviceModel deviceModel)
            : base(false)
        {
            this._deviceModel = deviceModel;
            this.Alias = deviceModel.AliasName;
            // Confirm is enabled only while IsConfirm is true, which the validation indexer keeps
            // up to date.
            this.ConfirmCmd = new DelegateCommand<object>(OnConfirm, arg => IsConfirm);
            this.CancelCmd = new DelegateCommand<object>(OnCancel, arg => true);
            this.Loaded = new DelegateCommand<object>(OnLoaded, arg => true);
        }

        public void OnConfirm(object obj)
        {
            // Keeps the window passed as command parameter so OnEventOccure can close it after a
            // successful rename; without a Window parameter the dialog stays open.
            if (obj is Window window)
            {
                _window = window;
            }

            if (_deviceModel.Status != DeviceStatus.Online)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_NotOnline"), ResultType.Fail, 3);
                return;
            }

            // The trimmed text is what gets checked and sent; a name made only of punctuation or
            // symbol characters, such as "--!!", is refused here before any call.
            string alis = Alias.Trim();
            if (RegexHelper.IsTryMatch(alis, "^[\\p{P}\\p{S}]+$"))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"), ResultType.Fail, 3);
                return;
            }

            // The result arrives later through OnEventOccure.
            DeviceListService.Instance.Rename(_deviceModel, alis, OnEventOccure);
        }

        private void OnCancel(object obj)
        {
            if (obj is Window window)
            {
                window.Close();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A ResultData&lt;object&gt; reply is tracked with its success flag, the trimmed alias and
        /// its message; any other reply is tracked and shown as a failure with empty name and
        /// reason.
        /// </summary>
        private void OnEventOccure(object obj)
        {
            if (obj is ResultData<object> result)
            {
                MonitorControlTrackingUtil.TrackOperationResult(
                    TerminalControlOperationType.ControlRenameDevice,
                    ControlPageName.HomePage,
                    _deviceModel,
                    result.IsSuccess,
                    Alias.Trim(),
                    result.OriginalMessage ?? string.Empty);

                if (result.IsSuccess)
                {
                    _window?.Close();
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success, 3);
                }
                else
                {
                    // Result code 72 is shown with the same pure-symbols message as the local
                    // check; every other failure gets the generic rename-failed message.
                    if (result?.Code == 72)
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"), ResultType.Fail, 3);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Fail, 3);
                    }
                }
            }
            else
            {
                MonitorControlTrackingUtil.TrackOperationResult(
                    TerminalControlOperationType.ControlRenameDevice,
                    ControlPageName.HomePage,
                    _deviceModel,
                    false,
                    string.Empty,
                    string.Empty);

                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Fail, 3);
            }
        }

        /// <summary>
        /// Tree selection changes are ignored; the dialog stays bound to the device given to the
        /// constructor.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {

        }

        /// <summary>
        /// No object-level error; only the per-property indexer below reports errors.
        /// </summary>
        public string Error => null;

        public string this[string columnName]
        {
            get
            {
                // Each query also sets IsConfirm, so asking for any property's error updates
                // whether confirm is enabled.
                if (columnName == nameof(Alias) && isModified)
                {
                    // Allowed are letters, digits, combining marks, space and ~!@#$^&-_+=. only;
                    // e.g. "Hall A-1" passes, while "Hall%1" fails on % and returns the tip. The
                    // match has a three-second timeout.
                    if (!Regex.IsMatch(Alias.Trim(), "^[\\p{L}\\p{N}\\p{M} ~!@#\\$^&\\-_+=.]+$", RegexOptions.None, TimeSpan.FromSeconds(3.0)))
                    {
                        this.IsConfirm = false; return this.SupportedSymbolsTip;
                    }
                }
                // Other properties, and Alias before load or when valid, leave confirm enabled
                // with no error.
                this.IsConfirm = true; return null;
            }
        }
    }
}
