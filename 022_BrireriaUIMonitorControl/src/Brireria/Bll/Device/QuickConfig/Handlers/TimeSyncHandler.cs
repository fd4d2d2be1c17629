/*
 * Time-sync quick-config handler with no logic of its own; ConfigHandlerBase gets the device and
 * "timeSync".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：对时
    /// </summary>
    public class TimeSyncHandler : ConfigHandlerBase
    {
        public TimeSyncHandler(DeviceModel device) : base(device, "timeSync")
        {
        }
    }
}
