using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// 搜索发现设备（或设备信息变化）时的回调
    /// </summary>
    public delegate void DeviceModelChangeCallback(DeviceModel deviceModel);
}
