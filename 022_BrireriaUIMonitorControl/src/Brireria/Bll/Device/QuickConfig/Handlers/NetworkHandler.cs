/*
 * Network quick-config handler with no logic of its own; ConfigHandlerBase gets the device and
 * "network".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：网络（有线、网络检测）
    /// </summary>
    public class NetworkHandler : ConfigHandlerBase
    {
        public NetworkHandler(DeviceModel device) : base(device, "network")
        {
        }
    }
}
