/*
 * Pairs each IPv4 unicast address of the local network interfaces with its mask, reading the
 * interfaces afresh on each call.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 本机网卡的 IPv4 地址与子网掩码
    /// </summary>
    public static class SubnetHelper
    {
        /// <summary>
        /// 已启用网卡（回环除外）的每个 IPv4 地址及其掩码，按网卡顺序；没有掩码时为 null
        /// </summary>
        public static List<(IPAddress Ip, IPAddress SubnetMask)> GetNetworkInterfaceInfo()
        {
            // Filters run in order: interfaces that are up and not loopback, then their unicast
            // addresses, then IPv4 only; an interface with two IPv4 addresses yields two tuples.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => (address.Address, address.IPv4Mask))
                .ToList();
        }
    }
}
