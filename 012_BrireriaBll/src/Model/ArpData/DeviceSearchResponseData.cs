namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 设备搜索回包的用户数据；NodeType 为 9 的是本软件管理的设备
    /// </summary>
    public class DeviceSearchResponseData
    {
        public string SN { get; set; }

        public int NodeType { get; set; }

        public string Ip { get; set; }

        public string DeviceName { get; set; }

        public int ModelId { get; set; }
    }
}
