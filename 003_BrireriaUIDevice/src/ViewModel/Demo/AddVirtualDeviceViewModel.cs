/*
 * Backs a demo-mode form for a virtual device's name and resolution. SetDeviceModel chooses
 * between edit and add and fills the fields. OnConfirm validates the input, creates a new device
 * when adding, writes the name and resolution, saves by serial, adds the device to the tree and
 * posts a property refresh to the UI thread.
 */
using Config;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Device.ViewModel.Demo
{
    /// <summary>
    /// 演示模式添加/编辑虚拟设备：名称与分辨率。新设备保存到设备列表与本地库，并加到设备树根下。
    /// </summary>
    public class AddVirtualDeviceViewModel : ViewModelBase
    {
        private DeviceModel _deviceModel;
        private string _deviceName = string.Empty;
        /// <summary>
        /// The defaults of 1920 by 1080 apply when adding; editing overwrites them from the model.
        /// </summary>
        private int _screenWidth = 1920;
        private int _screenHeight = 1080;

        public string DeviceName
        {
            get => _deviceName;
            set => SetProperty(ref _deviceName, value);
        }

        public int ScreenWidth
        {
            get => _screenWidth;
            set => SetProperty(ref _screenWidth, value);
        }

        public int ScreenHeight
        {
            get => _screenHeight;
            set => SetProperty(ref _screenHeight, value);
        }

        /// <summary>
        /// 编辑已有的虚拟设备；null 为添加
        /// </summary>
        public void SetDeviceModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
            // Null leaves the fields as they were, including values from an earlier edit on the
            // same instance.
            if (deviceModel != null)
            {
                DeviceName = deviceModel.AliasName;
                ScreenWidth = deviceModel.Width;
                ScreenHeight = deviceModel.Height;
            }
        }

        /// <summary>
        /// 名称为空或分辨率不大于 0 时提示并返回 false；否则保存并返回 true
        /// </summary>
        public bool OnConfirm()
        {
            // Surrounding spaces are trimmed, so a name made only of spaces counts as empty and
            // the trimmed name is what gets saved.
            var name = DeviceName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                // Warn returns false, so each failed check fits on one line.
                return Warn("Common_RenameEmpty");
            }
            if (ScreenWidth <= 0 || ScreenHeight <= 0)
            {
                return Warn("Control_OverLenthScreenFailedTip");
            }

            var device = _deviceModel;
            if (device == null)
            {
                // The serial is a fixed prefix followed by the first 12 hex digits of a new GUID
                // in upper case, 19 characters in all.
                var sn = "VIRTUAL" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
                DeviceManager.Instance.TryMarkDeviceIpNotSet(sn, 0, name);
                // The new device is registered by serial first, and its model is then looked up by
                // that serial so the fields below can be set.
                DeviceManager.Instance.QueryDeviceModelsBySn(sn, out device);
                device.DeviceType = DeviceType.VirtualDevice;
                device.IpAddress = CommonAppConfig.DemoVirtualDeviceIpAddress;
                // A newly added virtual device starts offline.
                DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.Offline));
            }

            device.AliasName = name;
            device.DisplayWidth = ScreenWidth;
            device.DisplayHeight = ScreenHeight;
            // Screen width and height are reset to 0 on every save, so only the display size
            // carries the chosen resolution.
            device.ScreenWidth = 0;
            device.ScreenHeight = 0;
            DeviceManager.Instance.SaveDeviceModelBySn(device.Sn);

            // AddToTree runs for edits as well as additions, and the item it returns is refreshed
            // on the UI thread through Post.
            var item = DeviceListService.Instance.AddToTree(device);
            UiDispatcherProvider.Post(item.NotifyDevicePropertiesChanged);

            NLogHelper.LogInfo(LogModuleType.Device, $"虚拟设备已保存 sn={device.Sn} name={name} {ScreenWidth}x{ScreenHeight}");
            return true;
        }

        /// <summary>
        /// 提示 key 对应的文字，返回 false
        /// </summary>
        private static bool Warn(string key)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(key), ResultType.Warning);
            return false;
        }
    }
}
