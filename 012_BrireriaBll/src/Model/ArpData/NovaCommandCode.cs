namespace Brireria.Bll.Model.ArpData
{
    /// <summary>
    /// 这里是数据的读取类型定义
    /// </summary>
    public static class NovaCommandCode
    {
        /// <summary>
        /// 设备搜索
        /// </summary>
        public const uint DeviceSearch = 0x10001;

        /// <summary>
        /// 读取设备信息
        /// </summary>
        public const uint DeviceInfoGet = 0x10002;

        /// <summary>
        /// 设置网络信息
        /// </summary>
        public const uint SetNetworkInfo = 0x10003;
    }
}
