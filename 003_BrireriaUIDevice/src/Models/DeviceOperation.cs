/*
 * Plain data row that pairs a device name with its failure reason for a details list.
 */
namespace Brireria.UI.Device.Models
{
    /// <summary>
    /// 批量操作失败详情中的一行：设备名称与失败原因
    /// </summary>
    public class DeviceOperation
    {
        public string DeviceName { get; set; }

        public string FailureReason { get; set; }
    }
}
