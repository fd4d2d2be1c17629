/*
 * Video-source quick-config handler with no logic of its own; ConfigHandlerBase gets the device
 * and "videoSource".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：视频源
    /// </summary>
    public class VideoSourceHandler : ConfigHandlerBase
    {
        public VideoSourceHandler(DeviceModel device) : base(device, "videoSource")
        {
        }
    }
}
