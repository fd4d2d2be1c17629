/*
 * Holds an IP address typed by the user. On Confirm it accepts the address only as a dotted
 * four-part IPv4 address and passes it to ConfirmAction as a one-item list.
 */
using System.Net;
using System.Net.Sockets;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Device.ViewModel
{
    /// <summary>
    /// 按 IP 添加设备：确认时把输入的 IPv4 地址交给 ConfirmAction（加入单独搜索的地址），关闭时调用 CloseAction
    /// </summary>
    public class SearchDeviceByIpViewModel : ViewModelBase
    {
        private string _ipAddress = string.Empty;

        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        /// <summary>
        /// 窗口关闭后调用（重新开始搜索）
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// 确认时收到要搜索的 IP
        /// </summary>
        public Action<List<string>> ConfirmAction { get; set; }

        /// <summary>
        /// 地址是合法的 IPv4 时交给 ConfirmAction 并返回 true
        /// </summary>
        public bool Confirm()
        {
            var ip = IpAddress?.Trim();
            if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork || ip.Split('.').Length != 4)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"按IP添加设备，地址无效: {ip}");
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.Device, $"按IP添加设备: {ip}");
            // Returns true even when no ConfirmAction is set.
            ConfirmAction?.Invoke(new List<string> { ip });
            return true;
        }
    }
}
