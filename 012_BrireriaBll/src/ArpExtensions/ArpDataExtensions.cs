using Brireria.Bll.Model.ArpData;
using Newtonsoft.Json;

namespace Brireria.Bll.ArpExtensions
{
    /// <summary>
    /// ARP 数据的日志输出
    /// </summary>
    public static class ArpDataExtensions
    {
        public static string SerializeObject(this DeviceNetworksInfo deviceNetworksInfo)
        {
            return JsonConvert.SerializeObject(deviceNetworksInfo);
        }
    }
}
