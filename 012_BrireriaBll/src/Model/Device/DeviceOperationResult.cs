namespace Brireria.Bll.Model.Device
{
    /// <summary>
    /// 批量操作中一台设备的结果；FailReason 为界面资源 key
    /// </summary>
    public class DeviceOperationResult
    {
        public string Sn { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// Defaults to false, so a result never filled in reads as failed.
        /// </summary>
        public bool Success { get; set; }

        public string FailReason { get; set; }
    }
}
