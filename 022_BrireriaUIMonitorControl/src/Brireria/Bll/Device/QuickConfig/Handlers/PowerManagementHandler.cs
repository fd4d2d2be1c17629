/*
 * Power-management quick-config handler with no logic of its own; ConfigHandlerBase gets the
 * device and "powerManagement".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：电源管理（多功能卡电源、继电器）
    /// </summary>
    public class PowerManagementHandler : ConfigHandlerBase
    {
        public PowerManagementHandler(DeviceModel device) : base(device, "powerManagement")
        {
        }
    }
}
