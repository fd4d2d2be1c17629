using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 组 ARP 扩展区的请求帧（帧头 + TLV 帧体），放在 ARP 正文之后发送
    /// </summary>
    public static class NovaProtocolBuilder
    {
        /// <summary>
        /// 设备搜索请求（广播，不加密，无用户数据）
        /// </summary>
        public static byte[] BuildDeviceSearchRequest(IPAddress srcIp, IPAddress dstIp)
        {
            return NovaFrame.Build(srcIp, dstIp, NovaCommandCode.DeviceSearch, null, null);
        }

        /// <summary>
        /// 读取设备信息请求（无用户数据）
        /// </summary>
        public static byte[] BuildDeviceInfoGetRequest(IPAddress srcIp, IPAddress dstIp, byte[] key)
        {
            return NovaFrame.Build(srcIp, dstIp, NovaCommandCode.DeviceInfoGet, null, key);
        }

        /// <summary>
        /// 设置网络信息请求，用户数据为网络配置 JSON；有密钥时加密
        /// </summary>
        public static byte[] BuildSetNetworkInfoRequest(IPAddress srcIp, IPAddress dstIp, DeviceNetworksInfo deviceNetworksInfo, byte[] key)
        {
            var userData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(deviceNetworksInfo));
            return NovaFrame.Build(srcIp, dstIp, NovaCommandCode.SetNetworkInfo, userData, key);
        }
    }
}
