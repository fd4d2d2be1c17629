/*
 * Peripheral quick-config handler with no logic of its own; ConfigHandlerBase gets the device and
 * "peripheral".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：外设（传感器、射频）
    /// </summary>
    public class PeripheralHandler : ConfigHandlerBase
    {
        public PeripheralHandler(DeviceModel device) : base(device, "peripheral")
        {
        }
    }
}
