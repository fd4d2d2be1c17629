namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 设备信息回包（读取）与网络设置包（写入）的用户数据
    /// </summary>
    public class DeviceNetworksInfo
    {
        public List<ArpNetwork> Networks { get; set; }

        /// <summary>
        /// 设置网络时校验的设备密码
        /// </summary>
        public string Password { get; set; }

        public bool IsEnablePasswordCheck { get; set; }
    }
}
