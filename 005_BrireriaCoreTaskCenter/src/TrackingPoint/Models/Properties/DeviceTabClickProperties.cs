/*
 * Fields logged with a device-page tab click: operation type and page name as plain text, plus Sn.
 */
namespace Brireria.Base.TrackingPoint.Models.Properties
{
    /// <summary>
    /// 设备页标签点击埋点属性
    /// </summary>
    public class DeviceTabClickProperties : BaseTrackingProperties
    {
        public string OperationType { get; set; }

        public string PageName { get; set; }

        public string Sn { get; set; }
    }
}
