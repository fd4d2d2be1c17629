/*
 * Gets the local IPv4 addresses as text from a DNS lookup of the machine's own host name.
 */
using System.Net;
using System.Net.Sockets;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 本机系统信息
    /// </summary>
    public static class SystemInfoHelper
    {
        /// <summary>
        /// 本机的 IPv4 地址（回环除外）
        /// </summary>
        public static List<string> GetIpAddresses()
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                .Select(ip => ip.ToString())
                .ToList();
        }
    }
}
