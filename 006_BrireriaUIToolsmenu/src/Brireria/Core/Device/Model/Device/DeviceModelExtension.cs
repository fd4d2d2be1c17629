using brireria.Core.Device.Protocol;
using Newtonsoft.Json.Linq;

namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备的附加判断与凭据
    /// </summary>
    public static class DeviceModelExtension
    {
        private const string MobileNetworkPath = "/terminal/core/v1/network/mobile";

        /// <summary>
        /// 设备是否支持监控控制（交通能力集的 Monitoring_Control）；设备为空时 false
        /// </summary>
        public static bool GetIsSupportMonitoringControl(this DeviceModel device)
        {
            return device?.GetIsSupportMonitoringControl() == true;
        }

        /// <summary>
        /// 设备 FTP（admin 账户）的密码，即设备的登录密码
        /// </summary>
        public static string GetFtpPassword(this DeviceModel device)
        {
            return device?.Password;
        }

        /// <summary>
        /// 异步读取设备移动网络（Network）的模块类型 type：读到类型即说明装有 4G 模块，可记录 4G 日志。
        /// 请求失败或没有 type 时回调 false。
        /// </summary>
        public static void CheckIsSupportFourGLogAsync(this DeviceModel device, Action<bool> callback)
        {
            GatewayProtocol.Instance.GetAsync<JObject>(result =>
            {
                var moduleType = result.IsSuccess ? result.Data?["type"]?.ToString() : null;
                callback?.Invoke(!string.IsNullOrEmpty(moduleType));
            }, device, MobileNetworkPath);
        }
    }
}
