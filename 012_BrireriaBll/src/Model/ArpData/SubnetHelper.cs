using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 子网守卫：监听本机网络地址变化。启用的网卡集合变化时触发 OnNetworkInterfaceChanged，
    /// 网卡的 IPv4 地址或掩码变化时触发 OnSubnetChanged。
    /// </summary>
    public class SubnetHelper
    {
        private readonly object _sync = new object();
        private bool _monitoring;
        private string _interfaceSnapshot = string.Empty;
        private string _subnetSnapshot = string.Empty;

        public event EventHandler OnNetworkInterfaceChanged;

        public event EventHandler OnSubnetChanged;

        /// <summary>
        /// A second call is a no-op. The baseline is taken before subscribing, so the first event
        /// compares against the state at start.
        /// </summary>
        public void StartMonitoring()
        {
            lock (_sync)
            {
                if (_monitoring)
                {
                    return;
                }
                _monitoring = true;
                TakeSnapshot(out _interfaceSnapshot, out _subnetSnapshot);
            }
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        /// <summary>
        /// A handler already running sees _monitoring false under the lock and returns without
        /// raising events.
        /// </summary>
        public void StopMonitoring()
        {
            lock (_sync)
            {
                if (!_monitoring)
                {
                    return;
                }
                _monitoring = false;
            }
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            bool interfaceChanged;
            bool subnetChanged;
            lock (_sync)
            {
                if (!_monitoring)
                {
                    return;
                }
                TakeSnapshot(out var interfaces, out var subnets);
                // Compared as joined strings; the Id ordering in TakeSnapshot makes the same set
                // give the same string.
                interfaceChanged = interfaces != _interfaceSnapshot;
                subnetChanged = subnets != _subnetSnapshot;
                _interfaceSnapshot = interfaces;
                _subnetSnapshot = subnets;
            }

            // Raised after the lock is released, so subscribers never run while holding _sync.
            if (interfaceChanged)
            {
                OnNetworkInterfaceChanged?.Invoke(this, EventArgs.Empty);
            }
            if (subnetChanged)
            {
                OnSubnetChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 启用网卡的 Id 列表，及各网卡 IPv4 地址/掩码列表
        /// </summary>
        private static void TakeSnapshot(out string interfaces, out string subnets)
        {
            // Only interfaces with status Up count, so an adapter going down changes both
            // snapshots.
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .OrderBy(x => x.Id)
                .ToList();
            interfaces = string.Join(";", up.Select(x => x.Id));
            // Each IPv4 address appears as "Id=address/mask". IPv6 changes are ignored.
            subnets = string.Join(";", up.SelectMany(x => x.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => $"{x.Id}={a.Address}/{a.IPv4Mask}")));
        }
    }
}
