namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 设备的一个网口的网络配置（设备信息回包与网络设置包中携带）
    /// </summary>
    public class ArpNetwork
    {
        public int Index { get; set; }

        public int InterfaceType { get; set; }

        public int State { get; set; }

        public string MAC { get; set; }

        /// <summary>
        /// 0=静态IP, 1=DHCP
        /// </summary>
        public int Dhcp { get; set; }

        public string Ip { get; set; }

        public string SubnetMask { get; set; }

        public string Gateway { get; set; }

        /// <summary>
        /// 网络配置是否被用户修改过（修改过的不再自动分配IP）
        /// </summary>
        public bool IsNetworkModified { get; set; }
    }
}
