/*
 * Backs a dialog that sets the screen resolution of one device. OnLoaded fills width and height
 * from the device model and reads a per-device "do not remind" flag from a shared preference file.
 * Confirm either sends the new resolution to the device through ScreenControlService and applies
 * it locally only after the device reports success, or, for devices outside that path, applies it
 * locally at once. Each successful path resets the size in DeviceListService, publishes a
 * resolution-changed message, closes through the caller's action and records a tracking event.
 */
using System;
using System.Windows;
using Base.MessageCenter;
using Config;
using Config.Messages;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.UI.Common.View;

namespace Brireria.UI.Device.ViewModel
{
    public class ResizeViewModel : ViewModelBase
    {
        private DeviceModel _deviceModel;

        /// <summary>
        /// Supplied by the caller and invoked to close the dialog, both on cancel and after a
        /// successful change.
        /// </summary>
        private Action _onCloseAction;

        private int _screenWidth;

        private int _screenHeight;

        private bool _isNotRemind;

        public ResizeViewModel(DeviceModel deviceModel, Action onCloseAction)
        {
            _deviceModel = deviceModel;
            _onCloseAction = onCloseAction;

            ConfirmCmd = new DelegateCommand<object>(OnConfirm, arg => true);
            CancelCmd = new DelegateCommand<object>(OnCancel, arg => true);
            Loaded = new DelegateCommand<object>(OnLoaded, arg => true);
            NotRemindCmd = new DelegateCommand<object>(OnNotRemindCmd, arg => true);
        }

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

        public int ScreenHeight
        {
            get
            {
                return _screenHeight;
            }
            set
            {
                SetProperty(ref _screenHeight, value);
            }
        }

        public bool IsNotRemind
        {
            get
            {
                return _isNotRemind;
            }
            set
            {
                SetProperty(ref _isNotRemind, value);
            }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        public System.Windows.Input.ICommand ConfirmCmd
        {
            get;
            set;
        }
        /// <summary>
        /// 取消命令
        /// </summary>
        public System.Windows.Input.ICommand CancelCmd
        {
            get;
            set;
        }
        /// <summary>
        /// 不再提醒命令
        /// </summary>
        public System.Windows.Input.ICommand NotRemindCmd
        {
            get;
            set;
        }

        /// <summary>
        /// 页面加载
        /// </summary>
        public System.Windows.Input.ICommand Loaded
        {
            get;
            set;
        }

        private void OnLoaded(object obj)
        {
            // Falls back to 1 for each dimension when no device model was given.
            ScreenWidth = _deviceModel?.Width ?? 1;
            ScreenHeight = _deviceModel?.Height ?? 1;
            IsNotRemind = GetIsNotRemind();
        }

        /// <summary>
        /// The preference holds serial numbers each followed by a comma, e.g. "A1,B2,"; the flag is
        /// true when this device's serial appears in that text, and the literal "null" is searched
        /// for when the serial is missing.
        /// </summary>
        private bool GetIsNotRemind()
        {
            return SharePreference.GetInstance("EvtavoSharePreference.json").GetValue("IsNotRemindDeviceResize").Contains(_deviceModel?.Sn ?? "null");
        }

        private void UpdateIsNotRemind(bool isNotRemind)
        {
            var sns = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue("IsNotRemindDeviceResize");
            if (isNotRemind)
            {
                // Turning the flag on appends the serial and a comma; with "A1," and serial B2 the
                // value becomes "A1,B2,".
                sns = sns + _deviceModel?.Sn + ",";
            }
            else
            {
                // Turning it off removes the serial and its comma, so "A1,B2," becomes "A1," for
                // serial B2.
                sns = sns.Replace(_deviceModel?.Sn + ",", "");
            }
            SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("IsNotRemindDeviceResize", sns);
        }

        /// <summary>
        /// Saves whatever IsNotRemind holds at the moment the command runs.
        /// </summary>
        private void OnNotRemindCmd(object obj)
        {
            UpdateIsNotRemind(IsNotRemind);
        }

        private void OnConfirm(object obj)
        {
            // A missing device model also counts as not online, because the null-lifted comparison
            // is then true, so nothing below runs on a null model.
            if (_deviceModel?.Status != DeviceStatus.Online)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_NotOnline"), Common.Enum.ResultType.Fail, 3);
            }
            else
            {
                // Only devices that are not SumagereceiveCard and report real resolution support
                // get the value written to the device; all others take the local branch below.
                if (_deviceModel.DeviceType != DeviceType.SumagereceiveCard && _deviceModel.IsRealScreenResolutionSupport())
                {
                    // The service is a shared instance, so the target device is set on it right
                    // before the call that uses it.
                    ScreenControlService.Instance.SetDeviceModel(_deviceModel);
                    ScreenControlService.Instance.SetRealScreenResolution(ScreenWidth, ScreenHeight, delegate (ResultData<object> result)
                    {
                        // A null result counts as failure with an empty reason.
                        var isSuccess = result != null && result.IsSuccess;
                        var reason = result?.OriginalMessage ?? string.Empty;
                        if (isSuccess)
                        {
                            NLogHelper.LogDebug($"[ScreenResolution] 设置{_deviceModel.Sn}成功,更新分辨率:{ScreenWidth}-{ScreenHeight}");
                            // Local size and listeners are updated only after the device confirmed
                            // the change; on failure the dialog stays open and shows a message.
                            DeviceListService.Instance.ResetScreenSize(_deviceModel, ScreenWidth, ScreenHeight);
                            PublishResolutionChangedMessage();
                            _onCloseAction?.Invoke();
                        }
                        else
                        {
                            NLogHelper.LogDebug("[ScreenResolution] 设置" + _deviceModel.Sn + "分辨率失败");
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_SetFailedTip"), Common.Enum.ResultType.Fail, 3);
                        }
                        // Tracked for both outcomes with the success flag and reason; the terminal
                        // type is SendCard for SumagereceiveCard devices and ReceiveCard
                        // otherwise.
                        Base.TrackingPoint.TrackingPointManager.Instance.TryTrackTerminalControl(
                            Base.TrackingPoint.Models.Enums.TerminalControlOperationType.ScreenResolutionOperation,
                            () => Base.TrackingPoint.Helper.TrackingPointBuilder.BuildScreenResolutionProperties(
                                Base.TrackingPoint.Models.Enums.ControlPageName.HomePage,
                                _deviceModel.DeviceType == brireria.Core.Device.Model.Device.DeviceType.SumagereceiveCard
                                    ? Base.TrackingPoint.Helper.OperationTypeConverter.ToTerminalTypeString(Base.TrackingPoint.Models.Enums.TerminalType.SendCard)
                                    : Base.TrackingPoint.Helper.OperationTypeConverter.ToTerminalTypeString(Base.TrackingPoint.Models.Enums.TerminalType.ReceiveCard),
                                _deviceModel.Sn ?? string.Empty,
                                ScreenWidth,
                                ScreenHeight,
                                isSuccess,
                                reason,
                                _deviceModel.ModelId.ToString()));
                    });
                }
                else
                {
                    // Local-only path: the new size is stored and announced without contacting the
                    // device, and tracked as a success with no reason.
                    NLogHelper.LogDebug($"[ScreenResolution] 设置{_deviceModel.Sn},更新分辨率old:{ScreenWidth}-{ScreenHeight}");
                    DeviceListService.Instance.ResetScreenSize(_deviceModel, ScreenWidth, ScreenHeight);
                    PublishResolutionChangedMessage();
                    _onCloseAction?.Invoke();

                    // 埋点上报（本地分辨率设置）
                    Base.TrackingPoint.TrackingPointManager.Instance.TryTrackTerminalControl(
                        Base.TrackingPoint.Models.Enums.TerminalControlOperationType.ScreenResolutionOperation,
                        () => Base.TrackingPoint.Helper.TrackingPointBuilder.BuildScreenResolutionProperties(
                            Base.TrackingPoint.Models.Enums.ControlPageName.HomePage,
                            _deviceModel.DeviceType == brireria.Core.Device.Model.Device.DeviceType.SumagereceiveCard
                                ? Base.TrackingPoint.Helper.OperationTypeConverter.ToTerminalTypeString(Base.TrackingPoint.Models.Enums.TerminalType.SendCard)
                                : Base.TrackingPoint.Helper.OperationTypeConverter.ToTerminalTypeString(Base.TrackingPoint.Models.Enums.TerminalType.ReceiveCard),
                            _deviceModel.Sn ?? string.Empty,
                            ScreenWidth,
                            ScreenHeight,
                            true,
                            string.Empty,
                            _deviceModel.ModelId.ToString()));
                }
            }
        }

        /// <summary>
        /// Broadcasts the new width and height keyed by serial number under the
        /// DeviceScreenResolutionChanged message name at DataBind dispatcher priority; skipped when
        /// there is no device or its serial is blank.
        /// </summary>
        private void PublishResolutionChangedMessage()
        {
            if (_deviceModel == null || string.IsNullOrWhiteSpace(_deviceModel.Sn))
            {
                return;
            }

            MessageCenter.Instance.Publish(this, new MessageEventArgs(
                "DeviceScreenResolutionChanged",
                new DeviceResolutionChangedMessage
                {
                    Sn = _deviceModel.Sn,
                    Width = ScreenWidth,
                    Height = ScreenHeight
                }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Closes without saving the size or the reminder flag.
        /// </summary>
        private void OnCancel(object obj)
        {
            _onCloseAction?.Invoke();
        }
    }
}
