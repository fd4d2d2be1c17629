using Brireria.Bll.Device.Control;

namespace Brireria.UI.MonitorControl
{
    /// <summary>
    /// 当前请求的上下文：所在页面先把选中的设备交给设置页共用的设备服务，再交给设置页，设置页的请求都发给这台设备
    /// </summary>
    public static class AppContext
    {
        /// <summary>
        /// 当前请求的设备 SN
        /// </summary>
        public static string RequestSn() => PlayControlService.Instance.DeviceModel?.Sn;
    }
}
