using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：云平台服务器
    /// </summary>
    public class CloudServerHandler : ConfigHandlerBase
    {
        public CloudServerHandler(DeviceModel device) : base(device, "cloudServer")
        {
        }
    }
}
