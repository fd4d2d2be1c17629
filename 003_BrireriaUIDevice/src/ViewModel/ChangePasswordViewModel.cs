/*
 * Changes the login password of each given device in turn and returns one result per device, in
 * the same order. A device must be logged in, and its stored password serves as the old one. On
 * success the new password is written to the passed model and to the manager's entry for that
 * serial, and the device is then saved.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Model.Device;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// 修改设备登录密码（一台或多台）：以登录时保存的密码为旧密码，逐台修改；
    /// 未登录的设备不修改，记为失败
    /// </summary>
    public class ChangePasswordViewModel : ViewModelBase
    {
        private readonly List<DeviceModel> _devices;
        private string _newPassword = string.Empty;

        public ChangePasswordViewModel(List<DeviceModel> devices)
        {
            // A null list acts as empty and gives an empty result list.
            _devices = devices ?? new List<DeviceModel>();
        }

        public string NewPassword
        {
            get => _newPassword;
            set => SetProperty(ref _newPassword, value);
        }

        public async Task<List<DeviceOperationResult>> ChangeAsync()
        {
            // The password is read once, so edits made during the awaits cannot mix passwords
            // across devices.
            var newPassword = NewPassword;
            var results = new List<DeviceOperationResult>();
            foreach (var device in _devices)
            {
                // Every result starts as a failure with a language key as its reason and is
                // switched only on success. Devices that are not logged in, or whose change is
                // rejected, keep that key.
                var result = new DeviceOperationResult { Sn = device.Sn, DeviceName = device.AliasName, FailReason = "Device_ChangePwdFailed" };
                if (device.Status == DeviceStatus.LoginOk)
                {
                    // Devices are changed one after another, not in parallel.
                    // ConfigureAwait(false) lets the rest of the loop continue off the UI thread.
                    var response = await new DeviceControlRepositories(device).AuthRepository.ChangePwdAsync(new ChangePwdReqData
                    {
                        username = device.user,
                        oldPassword = device.Password,
                        newPassword = newPassword,
                    }).ConfigureAwait(false);
                    if (response != null && response.IsSuccess)
                    {
                        device.Password = newPassword;
                        // The manager's entry for the serial is updated as well, in case it is a
                        // different object from the one passed in.
                        if (DeviceManager.Instance.QueryDeviceModelsBySn(device.Sn, out var listed))
                        {
                            listed.Password = newPassword;
                        }
                        DeviceManager.Instance.SaveDeviceModelBySn(device.Sn);
                        result.Success = true;
                        result.FailReason = null;
                    }
                    else
                    {
                        NLogHelper.LogWarn(LogModuleType.Device, $"设备 {device.Sn} 修改密码失败 code={response?.Code}");
                    }
                }
                results.Add(result);
            }
            return results;
        }
    }
}
