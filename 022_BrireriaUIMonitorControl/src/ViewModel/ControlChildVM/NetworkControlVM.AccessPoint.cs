/*
 * Drives the access point tab of the network view model, plus 4G tab visibility and GPS support.
 * Device query callbacks fill the AP on/off, isolation and account fields together with their
 * baseline copies (the *Back properties), and each of the three callbacks decrements the shared
 * loading counter. Toggling AP or isolation sends the new value at once, asking for confirmation
 * first when IsSpecificConnection(1) holds, and undoes the bound toggle on cancel or failure.
 * Apply validates name and password, sends power before account, and records the sent values as
 * new baselines only if the same device is still selected when the reply arrives.
 */
using System.Collections.ObjectModel;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using brireria.Core.Device.Control;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Brireria.Base.Threading;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.WebSocketChannel.Model;
using static Brireria.UI.Common.View.BatchOperationResultBox;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM;

public partial class NetworkControlVM : AbsSettingControlViewModel
{
    /// <summary>
    /// Device reply for AP isolation. On success the bound value and its baseline both take the
    /// device state, so no change shows as pending. On a null or failed reply both fall back to
    /// false. The loading count is decremented in either case.
    /// </summary>
    private void OnGetApWallStatuResult(
        ResultData<ApWallStatu> obj)
    {
        if (obj != null && obj.IsSuccess)
        {
            IsApWallOpenBack = IsApWallOpen = obj.Data.state;
            NLogHelper.LogDebug("获取AP隔离状态成功");
        }
        else
        {
            IsApWallOpenBack = IsApWallOpen = false;
            NLogHelper.LogDebug("获取AP隔离状态失败");
        }

        DecrementLoadingCount();
    }

    /// <summary>
    /// Same pattern as the isolation reply, but for AP on/off: on failure both IsAPOpen and its
    /// baseline become false, and the loading count always drops by one.
    /// </summary>
    private void OnGetApStatuResult(ResultData<APStatu> info)
    {
        if (info != null && info.IsSuccess)
        {
            IsAPOpenBack = IsAPOpen = info.Data.enable;

            NLogHelper.LogDebug("获取AP状态成功:" + IsAPOpen);
        }
        else
        {
            IsAPOpen = false;
            IsAPOpenBack = IsAPOpen;

            NLogHelper.LogDebug("获取AP状态失败");
        }

        DecrementLoadingCount();
    }

    /// <summary>
    /// Copies the device's AP account into the editable fields and their baselines, so
    /// HasApAccountChanges reports nothing right after loading.
    /// </summary>
    private void OnGetApInfoResult(ResultData<WifiApDescription> info)
    {
        if (info != null && info.IsSuccess)
        {
            // The flag is true only while the fields below are being filled from the device, and
            // it is reset before the method leaves this branch.
            _isSettingPassword = true;
            this._apInfo = info.Data;
            NameBack = Name = _apInfo.AliasName;

            PassWordBack = PassWord = _apInfo.Password;
            // The channel is matched by Mvalue. If the device reports a value the list lacks (for
            // example 12, which GetChannelList omits), the first entry is used instead. If
            // ChannelList is null, the channel stays null.
            var channel = ChannelList?.FirstOrDefault(x => x.Mvalue == info.Data.ChannelId);
            channel ??= ChannelList?.FirstOrDefault();

            ChannelBack = Channel = channel;

            _suffix = _apInfo.Suffix;
            NLogHelper.LogDebug("获取AP信息成功");
            _isSettingPassword = false;
        }
        else
        {
            // On failure only the AP switch is cleared; name, password and channel keep their
            // previous values and baselines.
            IsAPOpen = false;

            NLogHelper.LogDebug("获取AP信息解析失败");
        }

        DecrementLoadingCount();
    }


    /// <summary>
    /// AP设置读取
    /// </summary>
    public ICommand APStatuOper =>
        new DelegateCommand<object>(OnAPStatuOper, (arg) => { return true; });

    /// <summary>
    /// Command handler for the AP switch; it runs with IsAPOpen already holding the value the user
    /// picked, which is why cancel and failure invert it.
    /// </summary>
    private async void OnAPStatuOper(object obj)
    {
        if (DeviceModel != null)
        {
            // Under this connection kind the change first needs confirmation. Confirm switches the
            // Wi-Fi/AP mode and then sends the AP state, in that order, each awaited. Cancel
            // inverts IsAPOpen back.
            if (IsSpecificConnection(1))
            {
                ShowDialogWindow(DialogType.Confirm, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                    ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                    async void () =>
                    {
                        NLogHelper.LogDebug("用户确认更改Wi-Fi");
                        //更改wifi状态
                        await SetWifiApStatusAsync(true);
                        //设备AP状态
                        await SetApStatusAsync();
                    },
                    () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi");
                        IsAPOpen = !IsAPOpen;
                    }
                );
            }
            else
            {
                //更改wifi状态
                await SetWifiApStatusAsync(true);
                //设备AP状态
                await SetApStatusAsync();
            }
        }
        else
        {
            NLogHelper.LogDebug("未选中设备，无法设置AP开关");
        }
    }


    /// <summary>
    /// Does nothing unless the device configuration reports WiFiApSwitch as true; a missing
    /// configuration counts as false.
    /// </summary>
    private async Task SetWifiApStatusAsync(bool isAp = true)
    {
        var isShowWifi = NetWorkService.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.WiFiApSwitch;
        if (isShowWifi != true) return;

        // Only one of AP and Wi-Fi can be on in the UI, so choosing AP clears the Wi-Fi switch and
        // choosing station clears the AP switch.
        if (isAp)
        {
            IsWifiOpen = false;
        }
        else
        {
            IsAPOpen = false;
        }

        // Turns the callback-style service call into an awaitable task. TrySetResult keeps a
        // second callback from throwing.
        var tcs = new TaskCompletionSource();

        // State 0 is sent for AP mode and 1 for station mode.
        NetWorkService.Instance.SetWifiApState(new WiFiAPStationState {state = isAp ? 0 : 1 },
            (data) =>
            {
                tcs.TrySetResult();

                NLogHelper.LogInfo($"用户设置Station-AP状态: {data.IsSuccess} ");
            });

        await tcs.Task;
    }


    /// <summary>
    /// Sends the current IsAPOpen value. The result handler runs before the task completes, so the
    /// caller's next step sees the updated baseline.
    /// </summary>
    private async Task SetApStatusAsync()
    {
        var tcs = new TaskCompletionSource();

        var apStatus = new APStatu { enable = IsAPOpen };

        NetWorkService.Instance.SetApStatu(apStatus, result =>
        {
            OnSetAPStatuResult(result);
            tcs.TrySetResult();
        });

        await tcs.Task;
    }

    /// <summary>
    /// On success the baseline follows IsAPOpen and the Apply button state is recomputed. On
    /// failure the toggle is inverted back, and code -1004 shows the timeout message while any
    /// other code shows the generic error.
    /// </summary>
    private void OnSetAPStatuResult(ResultData<APStatu> obj)
    {
        if (obj != null && obj.IsSuccess)
        {
            NLogHelper.LogDebug("设置AP开关成功:" + IsAPOpen);
            IsAPOpenBack = IsAPOpen;
            RefreshApApplyState();
        }
        else
        {
            NLogHelper.LogDebug("设置AP开关失败");
            IsAPOpen = !IsAPOpen;
            if (obj?.Code == -1004)
            {
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
            }
            else
            {
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
            }
        }
    }

    /// <summary>
    /// AP隔离设置
    /// </summary>
    public ICommand ApWallStatuOper =>
        new DelegateCommand<object>(OnApWallStatuOper, (arg) => { return true; });

    /// <summary>
    /// Isolation counterpart of OnAPStatuOper: it sends IsApWallOpen directly, with the same
    /// confirm/cancel handling under IsSpecificConnection(1).
    /// </summary>
    private void OnApWallStatuOper(object obj)
    {
        if (IsSpecificConnection(1))
        {
            ShowDialogWindow(DialogType.Confirm, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                () =>
                {
                    NLogHelper.LogDebug("用户确认更改AP隔离状态");
                    NetWorkService.Instance.SetApWallStatu(new ApWallStatu { state = IsApWallOpen },
                        OnSetAPWallStatuResult);
                },
                () =>
                {
                    NLogHelper.LogDebug("用户取消更改AP隔离状态");
                    IsApWallOpen = !IsApWallOpen;
                }
            );
        }
        else
        {
            NetWorkService.Instance.SetApWallStatu(new ApWallStatu { state = IsApWallOpen }, OnSetAPWallStatuResult);
        }
    }

    /// <summary>
    /// On success the isolation baseline follows the sent value. On failure the toggle is inverted
    /// back and a timeout (-1004) or generic error popup is shown.
    /// </summary>
    private void OnSetAPWallStatuResult(ResultData<ApWallStatu> obj)
    {
        if (obj != null && obj.IsSuccess)
        {
            NLogHelper.LogDebug("设置AP隔离状态成功:" + IsApWallOpen);
            IsApWallOpenBack = IsApWallOpen;
        }
        else
        {
            NLogHelper.LogDebug("设置AP隔离状态失败");
            IsApWallOpen = !IsApWallOpen;
            if (obj?.Code == -1004)
            {
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
            }
            else
            {
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("Control_AP") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
            }
        }
    }


    /// <summary>
    /// 判断是否有AP账户配置改变 (名称 or 密码 or 信道)
    /// </summary>
    private bool HasApAccountChanges()
    {
        // The channel is compared by Mvalue, so two different MemberValue objects with the same
        // value count as unchanged, and two nulls count as equal.
        if (Name != NameBack || PassWord != PassWordBack || Channel?.Mvalue != ChannelBack?.Mvalue)
            return true;
        return false;
    }

    /// <summary>
    /// 判断是否有AP功率配置改变
    /// </summary>
    private bool HasApPowerChanges()
    {
        // Reports no change while either side is still null, such as before power data has loaded.
        return ApPowerMode != null && ApPowerModeBack != null && ApPowerMode.Mvalue != ApPowerModeBack.Mvalue;
    }

    private void RefreshApApplyState()
    {
        // Apply is enabled only when nothing is loading, no submission is in flight, and some
        // field differs from its baseline.
        IsAPBtnEnabled = !IsAPLoading && !IsAPBtnRotating && (HasApAccountChanges() || HasApPowerChanges());
    }

    /// <summary>
    /// Runs the update inline when already on the UI thread, otherwise posts it there; the service
    /// callbacks below go through this before touching bound properties.
    /// </summary>
    private static void UpdateApUi(Action update)
    {
        if (UiDispatcherProvider.IsOnUiThread())
        {
            update();
            return;
        }

        UiDispatcherProvider.Post(update);
    }

    /// <summary>
    /// AP设置设置
    /// </summary>
    public ICommand Apply =>
        new DelegateCommand<object>(OnApply, (arg) => { return true; });

    /// <summary>
    /// Validates the pending changes, asks for any needed confirmations, then hands off to
    /// SetAPInfo with flags saying which parts changed.
    /// </summary>
    public void OnApply(object obj)
    {
        if (DeviceModel == null || IsAPLoading || IsAPBtnRotating)
        {
            return;
        }

        bool setAccount = HasApAccountChanges();
        bool setPower = HasApPowerChanges();
        // Nothing differs from the baselines, so the button state is only refreshed.
        if (!setAccount && !setPower)
        {
            RefreshApApplyState();
            return;
        }

        if (setAccount)
        {
            if (string.IsNullOrWhiteSpace(Name.Trim()))
            {
                NLogHelper.LogError("AP名称校验失败");
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("Common_RenameEmpty"));
                return;
            }

            // The name may contain letters, digits, combining marks, spaces and the symbols
            // ~!@#$^&-_+=. ; matching has a one-second timeout.
            if (!(new Regex("^[\\p{L}\\p{N}\\p{M} ~!@#\\$^&\\-_+=.]+$", RegexOptions.None, TimeSpan.FromSeconds(1)).IsTryMatch(Name.Trim())))
            {
                NLogHelper.LogError("AP名称校验失败");
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("CommonRenameFailed4"));
                return;
            }

            // Password rules apply only when the password was edited, so an unchanged device
            // password is never re-checked.
            if (PassWord != PassWordBack)
            {
                string str = "~ ! @ # $ % ^ & * - _ + =";
                if (string.IsNullOrWhiteSpace(PassWord))
                {
                    NLogHelper.LogError("AP密码长度校验失败");
                    BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("ChangePwdNotNull"));
                    return;
                }

                // Length is checked before composition so the user gets the more specific message
                // first. For example, "abc1!" fails here on length, while "abcd1234" passes here
                // but fails the next check for lacking a symbol.
                if (!new Regex("^.{8,24}$", RegexOptions.None, TimeSpan.FromSeconds(1)).IsTryMatch(PassWord))
                {
                    NLogHelper.LogError("AP密码长度校验失败");
                    BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("ScreenCtl_APPWDLength"));
                    return;
                }

                // Requires at least one letter, one digit and one of the listed symbols, using
                // only those characters and 8 to 24 of them. "abcd123!" passes.
                if (!new Regex("^(?=.*[A-Za-z])(?=.*\\d)(?=.*[~!@#$%^&*\\-_+=])[A-Za-z\\d~!@#$%^&*\\-_+=]{8,24}$", RegexOptions.None, TimeSpan.FromSeconds(1)).IsTryMatch(PassWord))
                {
                    NLogHelper.LogError("AP密码数据校验失败");
                    BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, string.Format(ResourceDictionaryManager.GetResource("ScreenCtl_APPWDrule"), str));
                    return;
                }
            }

            Name = Name.Trim();
            // A name made only of punctuation or symbols, such as "@@", passes the earlier
            // character check but is rejected here, and the field is reset to the device's name.
            if (RegexHelper.IsTryMatch(Name, @"^[\p{P}\p{S}]+$"))
            {
                Name = DeviceModel.Name;
                BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"));
                return;
            }
        }

        // The selected device is captured so the submission is dropped if the selection changes
        // while a dialog is open.
        var target = DeviceModel;

        if (setPower)
        {
            // confirmed is read right after ShowDialogWindow returns, so the user's answer must
            // already be known by then.
            bool confirmed = false;
            ShowDialogWindow(DialogType.Select,
                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                ResourceDictionaryManager.GetResource("APPowerSwitchWarningTips"),
                () => { confirmed = true; });

            if (!confirmed) return;
        }

        // A power change and an account change can each raise their own dialog, and both must be
        // accepted.
        if (setAccount && IsSpecificConnection(1))
        {
            bool confirmed = false;
            ShowDialogWindow(DialogType.Confirm,
                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                () => { confirmed = true; });

            if (!confirmed) return;
        }

        if (!ReferenceEquals(target, DeviceModel))
            return;

        SetAPInfo(setAccount, setPower);
    }

    /// <summary>
    /// Builds the request from the current fields and submits it, marking the submission as in
    /// flight until OnApConfigCompleted runs.
    /// </summary>
    private void SetAPInfo(bool setAccount, bool setPower)
    {
        if ((!setAccount && !setPower) || IsAPBtnRotating)
            return;

        var target = DeviceModel;
        var service = NetWorkService.Instance;
        var device = service.DeviceModel;
        if (target == null || device == null)
            return;

        // Channel and power are copied into new MemberValue objects holding only Mvalue. These
        // copies become the new baselines, which compare by Mvalue. A null channel is sent as
        // ChannelId 0.
        var channel = Channel != null
            ? new MemberValue { Mvalue = Channel.Mvalue }
            : null;
        var power = ApPowerMode != null ? new MemberValue { Mvalue = ApPowerMode.Mvalue } : null;
        var account = new WifiApDescription(Name, PassWord)
        {
            ChannelId = channel?.Mvalue ?? 0,
            Suffix = _suffix
        };

        // Setting the in-flight flag before sending disables Apply and makes OnApply and SetAPInfo
        // ignore repeat presses.
        IsAPBtnRotating = true;
        RefreshApApplyState();

        try
        {
            if (setPower && power != null)
            {
                // Power is sent first, and the account step runs from its callback without looking
                // at the power result.
                service.SetApPowerInfo(new ApPowerInfo(power.Mvalue),
                    _ => { ExecuteApCommandsSequentially(account, setAccount, channel, setPower, power, target); });
            }
            else
            {
                ExecuteApCommandsSequentially(account, setAccount, channel, setPower, power, target);
            }
        }
        catch (Exception ex)
        {
            // Any exception while dispatching is reported as error -1002 through the normal
            // completion path, which also clears the in-flight flag.
            NLogHelper.LogError($"AP配置提交异常: {ex.GetType().Name}");
            OnApConfigCompleted(ResultData<object>.Error(-1002));
        }
    }

    /// <summary>
    /// 功率下发之后（不论其结果）下发账号与信道；全部成功时把已下发的值登记为新基准。
    /// 回包时已切换设备则只结束提交状态。
    /// </summary>
    private void ExecuteApCommandsSequentially(WifiApDescription account, bool setAccount, MemberValue channel, bool setPower, MemberValue power, TreeItemModel target)
    {
        var service = NetWorkService.Instance;
        var device = service.DeviceModel;
        // A reply belongs to the current view only if both this view model's selection and the
        // service's device are still the ones captured at submission.
        bool IsCurrentDevice() => ReferenceEquals(target, DeviceModel) && ReferenceEquals(device, service.DeviceModel);

        // Power-only path: the power baseline moves only for the current device, and the result
        // popup is shown only for it.
        if (!setAccount)
        {
            UpdateApUi(() =>
            {
                if (setPower && IsCurrentDevice())
                {
                    ApPowerModeBack = power;
                }
                OnApConfigCompleted(ResultData<object>.Success(), IsCurrentDevice());
            });
            return;
        }

        service.SetWifiApAccount(account, result => UpdateApUi(() =>
        {
            // Baselines are taken from the values that were sent, not from the fields, which the
            // user may have edited meanwhile. The power baseline moves only if the account step
            // also succeeded.
            if (IsCurrentDevice() && result != null && result.IsSuccess)
            {
                NameBack = account.AliasName;
                PassWordBack = account.Password;
                ChannelBack = channel;
                if (setPower)
                {
                    ApPowerModeBack = power;
                }
            }
            OnApConfigCompleted(result, IsCurrentDevice());
        }));
    }

    /// <summary>
    /// AP 设置提交结束：清除提交状态并报告结果（-1004 超时，3 名称过长，72 纯符号名称）
    /// </summary>
    private void OnApConfigCompleted(ResultData<object> result, bool showResult = true)
    {
        // The in-flight flag is always cleared, even when a device switch suppresses the popup.
        IsAPBtnRotating = false;
        RefreshApApplyState();
        if (!showResult)
        {
            return;
        }

        if (result != null && result.IsSuccess)
        {
            NLogHelper.LogDebug("设置AP信息成功");
            BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Success, ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"));
            return;
        }

        NLogHelper.LogDebug("设置AP信息失败");
        // A null result falls to the generic message. Code 3 shows the name-length message and 72
        // the pure-symbol message.
        var errorKey = result?.Code switch
        {
            -1004 => "ScreenCtl_SetErrorTimeout",
            3 => "ApNameLengthExceedsLimit",
            72 => "PureSymbolsNotAllowed",
            _ => "ScreenCtl_SetReturnErrorCode"
        };
        BatchOperationResultManager.Instance.ShowPopup(OperationStatus.Failed, ResourceDictionaryManager.GetResource(errorKey));
    }

    /// <summary>
    /// Builds the channel choices: an auto entry carrying value 13 followed by manual channels 1 to
    /// 11. OnGetApInfoResult matches device values against these Mvalues.
    /// </summary>
    public ObservableCollection<MemberValue> GetChannelList()
    {
        return new ObservableCollection<MemberValue>()
        {
            new MemberValue() { Member = ResourceDictionaryManager.GetResource("ScreenCtl_APauto"), Svalue = "13", Mvalue = 13 },
            new MemberValue() { Member = "1", Svalue = "1", Mvalue = 1 },
            new MemberValue() { Member = "2", Svalue = "2", Mvalue = 2 },
            new MemberValue() { Member = "3", Svalue = "3", Mvalue = 3 },
            new MemberValue() { Member = "4", Svalue = "4", Mvalue = 4 },
            new MemberValue() { Member = "5", Svalue = "5", Mvalue = 5 },
            new MemberValue() { Member = "6", Svalue = "6", Mvalue = 6 },
            new MemberValue() { Member = "7", Svalue = "7", Mvalue = 7 },
            new MemberValue() { Member = "8", Svalue = "8", Mvalue = 8 },
            new MemberValue() { Member = "9", Svalue = "9", Mvalue = 9 },
            new MemberValue() { Member = "10", Svalue = "10", Mvalue = 10 },
            new MemberValue() { Member = "11", Svalue = "11", Mvalue = 11 },
        };
    }

    /// <summary>
    /// Builds the two power mode choices with values 0 and 1, which SetAPInfo sends as the power
    /// mode.
    /// </summary>
    public ObservableCollection<MemberValue> GetApPowerModeType()
    {
        return new ObservableCollection<MemberValue>()
        {
            new() { Member = ResourceDictionaryManager.GetResource("ScreenCtl_APgeneral"), Mvalue = 0 },
            new() { Member = ResourceDictionaryManager.GetResource("ScreenCtl_APJIS"), Mvalue = 1 }
        };
    }


    /// <summary>
    /// 加载4G页面
    /// </summary>
    private void OnLoadFourG()
    {
        // Shows the 4G tab when the device configuration has Mobile set and loads its view model.
        // If the hidden tab (index 2) is selected, selection moves to the first tab. A missing
        // device configuration hides the tab.
        TreeDeviceItemModel tree = DeviceModel as TreeDeviceItemModel;

        if (tree != null && tree.DeviceModel.SFConfig != null)
        {
            IsShow4G = tree.DeviceModel.SFConfig.ConfigInfo.Network.Mobile;
            if (IsShow4G && FourGVM != null)
            {
                FourGVM.LoadedCommand.Execute(null);
            }
            if (SelectTabIndex == 2 && !IsShow4G)
            {
                SelectTabIndex = 0;
            }
        }
        else
        {
            IsShow4G = false;
            if (SelectTabIndex == 2 && !IsShow4G)
            {
                SelectTabIndex = 0;
            }
        }
    }

    /// <summary>
    /// 是否显示4G页签
    /// </summary>
    public bool IsShow4G
    {
        get { return _isShow4G; }
        set
        {
            SetProperty(ref _isShow4G, value);
        }
    }

    public bool IsGPSExsit
    {
        get { return _isGPSExsit; }
        set
        {
            SetProperty(ref _isGPSExsit, value);
        }
    }

    public bool IsGPSReading
    {
        get { return _isGPSReading; }
        set
        {
            SetProperty(ref _isGPSReading, value);
        }
    }

    public WSGpsInfo WSGpsModel
    {
        get { return _wsGpsModel; }
        set
        {
            SetProperty(ref _wsGpsModel, value);
        }
    }

    /// <summary>
    /// GPS support comes from the TimeControl.GPS flag. It is false when there is no device, the
    /// item is not a TreeDeviceItemModel, or it has no configuration.
    /// </summary>
    private bool IsGPSSupport()
    {
        if (DeviceModel != null)
        {
            TreeDeviceItemModel item = DeviceModel as TreeDeviceItemModel;
            if (item != null)
            {
                SupportedFunctionConfig sf = item.DeviceModel.SFConfig;
                if (sf != null)
                {
                    return sf.ConfigInfo.TimeControl.GPS;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Marks the reading state and starts from a fresh GPS model before requesting data, and only
    /// when the device supports GPS.
    /// </summary>
    private void LoadGPSInfo()
    {
        IsGPSExsit = IsGPSSupport();
        if (!IsGPSExsit)
        {
            return;
        }
        IsGPSReading = true;
        WSGpsModel = new WSGpsInfo();
        GetGPSDataSync();
    }
}
