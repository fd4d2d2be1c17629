/*
 * Screen-state quick-config handler with no logic of its own; ConfigHandlerBase gets the device
 * and "screenState".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：屏幕状态（模式与定时开关屏）
    /// </summary>
    public class ScreenStateHandler : ConfigHandlerBase
    {
        public ScreenStateHandler(DeviceModel device) : base(device, "screenState")
        {
        }
    }
}
