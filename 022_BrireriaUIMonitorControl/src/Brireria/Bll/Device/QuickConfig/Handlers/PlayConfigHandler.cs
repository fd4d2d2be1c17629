/*
 * Playback quick-config handler with no logic of its own; ConfigHandlerBase gets the device and
 * "playConfig".
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：播放设置（同步播放、音量）
    /// </summary>
    public class PlayConfigHandler : ConfigHandlerBase
    {
        public PlayConfigHandler(DeviceModel device) : base(device, "playConfig")
        {
        }
    }
}
