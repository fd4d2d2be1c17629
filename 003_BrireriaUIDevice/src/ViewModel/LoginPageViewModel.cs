/*
 * Drives a device login page: it follows the device tree's selection, starts a manual login or
 * waits on a pending automatic login, and turns the resulting ConnectResult into button, loading
 * and error-message state. Each login attempt takes a number from _loginAttemptVersion.
 * ResetLoginButton bumps that number, so an attempt's late result is dropped once the user
 * switches device, unloads the page or starts over. Awaited results are posted back through
 * UiDispatcherProvider before ShowFormLoginResult touches bound properties. A successful login
 * publishes a tree selection message, closes the page through CloseAction and may show a resize
 * dialog. An anti-brute-force wait starts a per-second DispatcherTimer countdown.
 */
using Base.MessageCenter;
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.View;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Window = System.Windows.Window;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// Built with base(false); the base class supplies SelectedTreeItemModel, IsLoaded and the tree
    /// selection hooks that this class overrides.
    /// </summary>
    public class LoginPageViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Generation counter for login attempts. Each attempt captures ++value, and
        /// ShowFormLoginResult acts only if the captured value still equals the field.
        /// </summary>
        private int _loginAttemptVersion;
        private bool _isAutoLogining;
        /// <summary>
        /// Remembered so that a list selection of one device made right after a group selection is
        /// not treated as a plain device selection.
        /// </summary>
        private TreeItemModel _lastSelectedModel;

        public LoginPageViewModel() : base(false)
        {
            ErrorCodeVisibility = System.Windows.Visibility.Hidden;
            PasswordErrorVisibility = System.Windows.Visibility.Hidden;
            BtnName = ResourceDictionaryManager.GetResource("Text_Device_Login");

            // The can-execute lambda is always true; whether the button is enabled comes from the
            // IsClick binding instead.
            Login = new DelegateCommand<object>(OnLogin, (arg) => { return true; });

            RegisterLanguageChangedHandler(LangChanged);
        }

        public bool IsAutoLogining
        {
            get { return _isAutoLogining; }
            private set { SetProperty(ref _isAutoLogining, value); }
        }

        /// <summary>
        /// Called before the page loads, so the view can show the auto-login state on its first
        /// render. It does nothing once loaded or when sn is null or empty.
        /// </summary>
        public void PrepareForDisplay(string sn)
        {
            if (IsLoaded || string.IsNullOrEmpty(sn))
            {
                return;
            }

            IsAutoLogining = DeviceListService.Instance.GetPendingAutoLoginResult(sn) != null;
        }

        /// <summary>
        /// 设备切换处理
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            _lastSelectedModel = model;
            // True when the new item is not a device or its SN differs from the current Device.
            // For example, reselecting a device with the same SN gives false and keeps the attempt
            // counter unchanged.
            var deviceChanged = !(model is TreeDeviceItemModel device) || Device?.SN != device.SN;
            if (deviceChanged)
            {
                // Invalidates any in-flight attempt for the previous device and stops its
                // countdown.
                ResetLoginButton();
            }

            if (model is TreeDeviceItemModel selectedDevice)
            {
                Device = selectedDevice;
                DeviceName = SelectedTreeItemModel == null ? "" : SelectedTreeItemModel.Name;
                DeviceNameTips = string.Format(ResourceDictionaryManager.GetResource("Text_Device_PleaseInput2"), DeviceName);
                Password = "";
                ErrorCodeVisibility = System.Windows.Visibility.Hidden;
                PasswordErrorVisibility = Visibility.Hidden;
                BtnName = ResourceDictionaryManager.GetResource("Text_Device_Login");
                // Restores the error code that ShowFormLoginResult stored on the tree item for
                // this device.
                ErrorCode = model?.ErrorCode;

                NLogHelper.LogDebug("设备" + (model == null ? "null" : model.Name) + "切换, ErrorCode:" + ErrorCode);

                StopExplosionProofTimer();

                if (deviceChanged)
                {
                    // Only on a real device change, so a pending automatic login for the new
                    // device is picked up.
                    InitializeLoginDisplay();
                }
            }
            else if (model is TreeGroupItemModel group)
            {
                NLogHelper.LogDebug("组" + group.Name + "切换,应该关闭登录界面");
            }
        }

        /// <summary>
        /// A list holding exactly one device counts as a single device selection unless the
        /// previous selection was a group. Any other case (null, empty, several devices, or after a
        /// group) resets the attempt, clears Device and closes the page.
        /// </summary>
        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> devices)
        {
            if (devices != null && devices.Count == 1 && !(_lastSelectedModel is TreeGroupItemModel))
            {
                OnSelectDeviceTreeItem(devices[0]);
                return;
            }

            base.OnTreeDeviceItemListSelectChanged(devices);

            ResetLoginButton();
            Device = null;
            CloseAction?.Invoke();
        }

        /// <summary>
        /// 重置登结果
        /// </summary>
        private void ResetLoginButton()
        {
            // Bumping the counter makes every outstanding attempt's result stale, so
            // ShowFormLoginResult discards it.
            _loginAttemptVersion++;
            IsAutoLogining = false;
            IsShowLoadingPic = false;
            BtnName = ResourceDictionaryManager.GetResource("Text_Device_Login");
            // The button is re-enabled only when a password has been typed.
            IsClick = !string.IsNullOrEmpty(Password);
            StopExplosionProofTimer();
        }

        public override void OnLoaded()
        {
            base.OnLoaded();
            InitializeLoginDisplay();
        }

        public override void OnUnLoad()
        {
            // Reset comes before the base unload so pending results are invalidated while the page
            // is still considered loaded.
            ResetLoginButton();
            base.OnUnLoad();
        }

        /// <summary>
        /// Requires the page to be loaded, no attempt already in progress and a selected tree item.
        /// A device that is connected with both Version and SFConfig known needs no login, so the
        /// page closes. Otherwise it shows a loading state only when DeviceListService holds a
        /// pending automatic login for this SN.
        /// </summary>
        private void InitializeLoginDisplay()
        {
            if (!IsLoaded || _isShowLoadingPic || SelectedTreeItemModel == null)
            {
                return;
            }

            var device = SelectedTreeItemModel.DeviceModel;
            if (device.Status == DeviceStatus.CONNECTED &&
                device.Version != null &&
                device.SFConfig != null)
            {
                CloseAction?.Invoke();
                return;
            }

            var automaticResult = DeviceListService.Instance.GetPendingAutoLoginResult(device.Sn);
            if (automaticResult == null)
            {
                IsAutoLogining = false;
                return;
            }

            // Captured into the completion lambda so the result can be matched against later
            // resets.
            var version = ++_loginAttemptVersion;
            IsAutoLogining = true;
            IsShowLoadingPic = true;
            IsClick = false;
            BtnName = ResourceDictionaryManager.GetResource("Device_Loading");
            PError = "";

            _ = WaitForAutomaticLoginAsync(
                automaticResult,
                result => ShowFormLoginResult(result, device, version),
                device.Sn);
        }

        /// <summary>
        /// Awaits an automatic login task and hands the result to complete on the UI thread.
        /// ConfigureAwait(false) means the continuation may run on a pool thread, which is why the
        /// callback is posted through UiDispatcherProvider. A task that faults is logged and
        /// becomes a null result. Exceptions thrown by the callback are logged rather than lost.
        /// </summary>
        private static async Task WaitForAutomaticLoginAsync(
            Task<ConnectResult> automaticResult,
            Action<ConnectResult> complete,
            string sn)
        {
            ConnectResult result;
            try
            {
                result = await automaticResult.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                NLogHelper.LogDebug($"等待自动登录结果取消 sn={sn}");
                // A cancellation also becomes a null result, so the page leaves its loading state.
                result = null;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"等待自动登录结果异常 sn={sn}", ex);
                result = null;
            }

            UiDispatcherProvider.Post(() =>
            {
                try
                {
                    complete(result);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"显示自动登录结果异常 sn={sn}", ex);
                }
            });
        }

        /// <summary>
        /// Applies a login result only if the page is loaded, the attempt number still matches, the
        /// same SN is still selected and the loading state is still on. For example, an attempt
        /// captures 4, the user switches device and the counter becomes 5, so the late result is
        /// ignored.
        /// </summary>
        private void ShowFormLoginResult(ConnectResult result, DeviceModel deviceModel, int attemptVersion)
        {
            if (!IsLoaded
                || attemptVersion != _loginAttemptVersion
                || SelectedTreeItemModel?.SN != deviceModel.Sn
                || !_isShowLoadingPic)
            {
                return;
            }

            // A Connecting result may carry a further automatic login task. That task is awaited
            // again with the same attempt number, so the page stays in its loading state until a
            // final result arrives.
            if (result is Connecting connecting)
            {
                if (connecting.AutoLoginResult != null)
                {
                    _ = WaitForAutomaticLoginAsync(
                        connecting.AutoLoginResult,
                        completedResult => ShowFormLoginResult(completedResult, deviceModel, attemptVersion),
                        deviceModel.Sn);
                    return;
                }

                // Connecting without a further task ends the wait and returns the page to an idle,
                // clickable state.
                ResetLoginButton();
                return;
            }

            // Any non-Connecting result, including null, ends the auto-login display.
            IsAutoLogining = false;
            if (result is ConnectSuccess)
            {
                NLogHelper.LogDebug("登录" + deviceModel.AliasName + "成功，更新界面");
                ConnectSuccess connectSuccess = result as ConnectSuccess;
                // When the password used matches one of these two fixed values, a three-second
                // prompt asks the user to change it.
                if (connectSuccess.Password == "123456" || connectSuccess.Password == "<DEFAULT_PASSWORD>")
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PleaseChangePWD"), ResultType.Width_500, 3);
                }
                BtnName = ResourceDictionaryManager.GetResource("Text_Device_Login");
                IsShowLoadingPic = false;
                PasswordErrorVisibility = System.Windows.Visibility.Hidden;
                ErrorCodeVisibility = System.Windows.Visibility.Hidden;
                //模拟点击左侧菜单调/DeviceMenu
                List<TreeItemModel> devices = [SelectedTreeItemModel];
                // The list holds only the currently selected tree item.
                global::Base.MessageCenter.MessageCenter.Instance.Publish(this, new global::Base.MessageCenter.MessageEventArgs("SelectDeviceTreeItem", devices));
                // Closes the page before the resize check, so any resize dialog opens with the
                // login page already closed.
                CloseAction?.Invoke();
                //主动刷新子区域
                if (this.Device.DeviceModel.IsSupport())
                {
                    ShowResizeView(deviceModel);
                }
            }
            else
            {
                NLogHelper.LogDebug("登录" + deviceModel.AliasName + "失败，更新界面");
                // Failure branch: the generic connection error is set first, and the type checks
                // below replace the message for known failure kinds. A null result, from a faulted
                // or cancelled wait, falls through to the final else.
                IsClick = !string.IsNullOrEmpty(Password);
                IsShowLoadingPic = false;
                BtnName = ResourceDictionaryManager.GetResource("Text_Device_Login");
                PasswordErrorContext = ResourceDictionaryManager.GetResource("Device_LoginConnectError"); ;
                PasswordErrorVisibility = System.Windows.Visibility.Visible;
                PError = "Error";
                if (result is PasswordFail)
                {
                    NLogHelper.LogDebug("登录" + deviceModel.AliasName + "失败，显示密码错误，暂存错误码" + (result as PasswordFail).ErrorCode);
                    PasswordErrorContext = ResourceDictionaryManager.GetResource("Device_PasswordError");
                    PasswordFail passwordFail = result as PasswordFail;
                    // 显示错误原因
                    ErrorCode = string.Format(ResourceDictionaryManager.GetResource("Device_PasswordErrorCode"), passwordFail.ErrorCode);
                    // Saved on the tree item so that OnTreeItemSelectChanged and
                    // StartExplosionProofTimer can read it back later.
                    SelectedTreeItemModel.ErrorCode = ErrorCode;
                }
                else if (result is ExplosionProofLogin)
                {
                    ExplosionProofLogin explosionProofLogin = result as ExplosionProofLogin;
                    NLogHelper.LogDebug("登录" + deviceModel.AliasName + "失败，防爆登录" + (result as ExplosionProofLogin).WaitingTime);
                    // The countdown overrides the message and disables the button that was set
                    // just above.
                    StartExplosionProofTimer(explosionProofLogin.WaitingTime);
                }
                else if (result is Logined)
                {
                    NLogHelper.LogDebug("登录失败，其他人登录");
                    PasswordErrorContext = ResourceDictionaryManager.GetResource("Device_LoginedTip");
                }
                else if (result is UnSupportRegion)
                {
                    NLogHelper.LogDebug("登录失败，区域不支持");
                    PasswordErrorContext = ResourceDictionaryManager.GetResource("RegionalRestrictions_ConnectTip1");
                }
                else if (result is LowVersion)
                {
                    NLogHelper.LogDebug("登录失败，屏精灵版本过低");
                    PasswordErrorContext = ResourceDictionaryManager.GetResource("RegionalRestrictions_ConnectTip2");
                }
                else if (result is OtherFail)
                {
                    NLogHelper.LogDebug("登录失败，其他错误" + (result as OtherFail).ErrorCode);
                    PasswordErrorContext = ResourceDictionaryManager.GetResource("Device_LoginConnectError");
                }
                else
                {
                    NLogHelper.LogDebug("登录失败，未知错误" + result?.ToString());
                    PasswordErrorContext = ResourceDictionaryManager.GetResource("Device_LoginConnectError");
                }
            }
        }

        /// <summary>
        /// Re-reads the localized button text and the name prompt after a language switch. This
        /// resets BtnName to the login text even during loading. Lookup or format errors are logged
        /// and swallowed.
        /// </summary>
        private void LangChanged(object sender, LanguageType e)
        {
            try
            {
                BtnName = ResourceDictionaryManager.GetResource("Text_Device_Login");
                DeviceNameTips = string.Format(ResourceDictionaryManager.GetResource("Text_Device_PleaseInput2"), DeviceName);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("多语言异常", ex);
            }
        }

        /// <summary>
        /// 密码
        /// </summary>
        private string _password;
        public string Password
        {
            get { return _password; }
            set
            {
                // The pattern matches any character outside printable ASCII, from space to tilde.
                // Such a value is dropped and the old password kept.
                if (Brireria.Base.Utils.Helper.RegexHelper.IsTryMatch(value, @"[^\u0020-\u007E]"))
                {
                    return;
                }
                SetProperty(ref _password, value);
                // Typing enables the login button and clearing the field disables it. The button
                // still stays disabled while loading, because of the IsClick getter.
                if (string.IsNullOrEmpty(value))
                {
                    IsClick = false;
                }
                else
                {
                    IsClick = true;
                }
            }
        }
        /// <summary>
        /// 密码错误信息
        /// </summary>
        private string _passwordErrorContext;
        public string PasswordErrorContext
        {
            get { return _passwordErrorContext; }
            set
            {
                SetProperty(ref _passwordErrorContext, value);
            }
        }

        /// <summary>
        /// 密码显示控制
        /// </summary>
        private Visibility _passwordVisibility;
        public Visibility PasswordErrorVisibility
        {
            get { return _passwordVisibility; }
            set
            {
                SetProperty(ref _passwordVisibility, value);
            }
        }

        private string _errorCode;
        public string ErrorCode
        {
            get { return _errorCode; }
            set
            {
                SetProperty(ref _errorCode, value);
            }
        }

        private Visibility _errorCodeVisibility;
        public Visibility ErrorCodeVisibility
            { get { return _errorCodeVisibility; }
            set { SetProperty(ref _errorCodeVisibility, value); } }


        /// <summary>
        /// 名称
        /// </summary>
        private string _deviceName;
        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                SetProperty(ref _deviceName, value);
            }
        }

        /// <summary>
        /// 名称提示
        /// </summary>
        private string _deviceNameTips;
        public string DeviceNameTips
        {
            get { return _deviceNameTips; }
            set
            {
                SetProperty(ref _deviceNameTips, value);
            }
        }

        /// <summary>
        /// 是否显示等待图标
        /// </summary>
        private bool _isShowLoadingPic;
        /// <summary>
        /// The setter also raises IsClick, because IsClick's getter depends on this flag.
        /// </summary>
        public bool IsShowLoadingPic
        {
            get { return _isShowLoadingPic; }
            set { SetProperty(ref _isShowLoadingPic, value);
                this.RaisePropertyChanged(nameof(IsClick));
            }
        }

        /// <summary>
        /// 是否登录按钮可点击
        /// </summary>
        private bool _isClick;
        public bool IsClick
        {
            // Combines the stored flag with the loading state, so the button reads as disabled
            // during any attempt whatever _isClick holds.
            get { return _isClick && !_isShowLoadingPic; }
            set { SetProperty(ref _isClick, value); }
        }

        /// <summary>
        /// 登录
        /// </summary>
        public ICommand Login { get; set; }

        private string _btnName;
        public string BtnName
        {
            get
            {
                return _btnName;
            }
            set
            {
                SetProperty(ref _btnName, value);
            }
        }


        private bool _autoLogin = false;
        public bool AutoLogin
        {
            get
            {
                return _autoLogin;
            }
            set
            {
                SetProperty(ref _autoLogin, value);
            }
        }

        /// <summary>
        /// Ignored when nothing is selected or an attempt is already loading. A fully connected
        /// device just closes the page. Otherwise a new attempt number is taken, and Password and
        /// AutoLogin are copied so that later edits do not affect the request.
        /// </summary>
        public void OnLogin(object obj)
        {
            if (SelectedTreeItemModel == null || _isShowLoadingPic)
            {
                return;
            }

            var deviceModel = SelectedTreeItemModel.DeviceModel;
            if (deviceModel.Status == DeviceStatus.CONNECTED && deviceModel.Version != null && deviceModel.SFConfig != null)
            {
                CloseAction?.Invoke();
                return;
            }

            var automaticResult = DeviceListService.Instance.GetPendingAutoLoginResult(deviceModel.Sn);
            var attemptVersion = ++_loginAttemptVersion;
            var password = Password;
            var autoLogin = AutoLogin;
            NLogHelper.LogDebug("登录开始");
            PError = "";
            IsShowLoadingPic = true;
            IsClick = false;
            BtnName = ResourceDictionaryManager.GetResource("Device_Loading");
            var completion = (ConnectResult result) =>
                ShowFormLoginResult(result, deviceModel, attemptVersion);

            // A pending automatic login for the SN is awaited instead of starting a second
            // Connect.
            if (automaticResult != null)
            {
                _ = WaitForAutomaticLoginAsync(automaticResult, completion, deviceModel.Sn);
                return;
            }

            // Hands Connect, with the copied values, to TaskAsyncHelper, which invokes the same
            // completion as the automatic path.
            TaskAsyncHelper.RunWithParam(
                service => service.Connect(autoLogin, password, deviceModel),
                DeviceListService.Instance,
                completion);
        }

        /// <summary>
        /// 停止防爆登录计时器
        /// </summary>
        private void StopExplosionProofTimer()
        {
            if (_explosionProofTimer != null)
            {
                NLogHelper.LogDebug(SelectedTreeItemModel?.SN + "防爆登录倒计时【停止】");
                _explosionProofTimer.Stop();
                _explosionProofTimer = null;
            }
            else
            {
                NLogHelper.LogDebug(SelectedTreeItemModel?.SN + "防爆登录倒计时【对象为空，不用停止】");
            }
        }

        /// <summary>
        /// 启动防爆登录计时器
        /// </summary>
        /// <param name="waitingTime">等待时长</param>
        private void StartExplosionProofTimer(int waitingTime)
        {
            NLogHelper.LogDebug($"{SelectedTreeItemModel?.SN}防爆登录倒计时【开始】{waitingTime}");
            // 防爆登录剩余时间
            int remainingTime = waitingTime;
            // 展示错误提示
            PasswordErrorVisibility = Visibility.Visible;
            // Taken from the tree item, where a PasswordFail stored it, and it picks which message
            // format is used.
            ErrorCode = SelectedTreeItemModel.ErrorCode;

            if (string.IsNullOrEmpty(ErrorCode))
            {
                PasswordErrorContext = string.Format(ResourceDictionaryManager.GetResource("Device_ManyPasswordErrorNoCode"), remainingTime);
                ErrorCodeVisibility = Visibility.Hidden;
            }
            else
            {
                PasswordErrorContext = string.Format(ResourceDictionaryManager.GetResource("Device_ManyPasswordError"), remainingTime);
                ErrorCodeVisibility = Visibility.Visible;
            }
            // 登录按钮不可点击
            IsClick = false;
            // Any earlier timer is stopped first so two countdowns never tick at once.
            if (_explosionProofTimer != null)
            {
                // 重置计时器
                _explosionProofTimer.Stop();
            }

            // 使用新的计时器
            _explosionProofTimer = new DispatcherTimer();
            // 设置计数器每秒跳动一次
            _explosionProofTimer.Interval = TimeSpan.FromSeconds(1);
            _explosionProofTimer.Tick += (sender, args) =>
            {
                // remainingTime is captured by this lambda, so each new timer has its own count.
                remainingTime--;
                NLogHelper.LogDebug($"{SelectedTreeItemModel?.SN}防爆登录倒计时【{remainingTime}】");
                if (remainingTime <= 0)
                {
                    // 计时器计数到0时
                    NLogHelper.LogDebug($"{SelectedTreeItemModel?.SN}防爆登录倒计时【{remainingTime}】,小于0停止计数器，隐藏错误提示");
                    // 清空错误提示变量
                    PasswordErrorContext = "";
                    // 隐藏错误提示
                    PasswordErrorVisibility = Visibility.Hidden;
                    ErrorCodeVisibility = Visibility.Hidden;
                    // 使登录按钮可点击
                    IsClick = true;
                    // 关闭计时器
                    if (_explosionProofTimer != null)
                    {
                        _explosionProofTimer.IsEnabled = false;
                        _explosionProofTimer?.Stop();
                        _explosionProofTimer = null;
                    }
                }
                else
                {
                    // 计时器还没有计数到0时
                    // 更新提示请输入的错误提示 ， 增加counter文案
                    NLogHelper.LogDebug($"{SelectedTreeItemModel?.SN}防爆登录倒计时{remainingTime}...");
                    // ErrorCode is read again on every tick, so a change during the countdown
                    // switches the format.
                    if (string.IsNullOrEmpty(ErrorCode))
                    {
                        PasswordErrorContext = string.Format(ResourceDictionaryManager.GetResource("Device_ManyPasswordErrorNoCode"), remainingTime);
                    }
                    else
                    {
                        PasswordErrorContext = string.Format(ResourceDictionaryManager.GetResource("Device_ManyPasswordError"), remainingTime);
                    }
                }
            };
            _explosionProofTimer.Start();
        }

        /// <summary>
        /// 计时器
        /// </summary>
        private DispatcherTimer _explosionProofTimer = null;

        /// <summary>
        /// ShowDialog is modal and returns only after the resize dialog closes.
        /// </summary>
        private void ShowResizeView(DeviceModel deviceModel)
        {
            if (GetIsNotRemind(deviceModel))
            {
                return;
            }

            DeviceReSizeView resizeView = new DeviceReSizeView(deviceModel);
            resizeView.ShowDialog();
        }

        /// <summary>
        /// Returns true, meaning skip the dialog, when the device has no LED output, supports long
        /// screens, or already has a size different from its display size. Otherwise it checks
        /// whether the stored preference value contains this device's SN.
        /// </summary>
        private bool GetIsNotRemind(DeviceModel deviceModel)
        {
            //没有led接口，则不支持
            if (deviceModel.SFConfig?.ConfigInfo?.Monitoring.NoLedOut == true)
            {
                NLogHelper.LogDebug("无led接口，不支持设置分辨率");
                return true;
            }
            //支持长屏，则不再提示
            if (deviceModel.SFConfig?.ConfigInfo?.ScreenConfig?.LongScreen == true)
            {
                NLogHelper.LogDebug("[ScreenResolution] GetIsNotRemind device is support long screen");
                return true;
            }
            //已经调整过分辨率，则不再提示
            if (deviceModel.Width != deviceModel.DisplayWidth || deviceModel.Height != deviceModel.DisplayHeight)
            {
                NLogHelper.LogDebug("[ScreenResolution] GetIsNotRemind device is already reset size");
                return true;
            }
            // A null model or SN is looked up as the literal text "null".
            var isNotRemind = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue("IsNotRemindDeviceResize").Contains(deviceModel?.Sn ?? "null");
            NLogHelper.LogDebug($"[ScreenResolution] GetIsNotRemind isNotRemind {isNotRemind}");
            return isNotRemind;
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// The expression body builds a new command object on every read of the property.
        /// </summary>
        public ICommand CopyCommmad => new DelegateCommand<object>(OnCopyCommmad, (arg) => { return true; });

        private void OnCopyCommmad(object obj)
        {
            // A null, empty or whitespace-only code is not copied.
            if (string.IsNullOrWhiteSpace(ErrorCode))
            {
                return;
            }

            var rlt = ClipboardHelper.SetTextToClipboard(ErrorCode);
            NLogHelper.LogInfo($"{SelectedTreeItemModel?.SN}复制错误码  {rlt}");
        }

        public TreeDeviceItemModel Device { get; set; }
        private string _pError;
        public string PError
        {
            get { return _pError; }
            set
            {
                // Set to "Error" on failure and cleared when a new attempt starts.
                SetProperty(ref _pError, value);
            }
        }
    }
}
