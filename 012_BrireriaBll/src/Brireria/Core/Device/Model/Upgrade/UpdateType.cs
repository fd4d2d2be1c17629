namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 设备的升级方式
    /// </summary>
    public enum UpdateType
    {
        /// <summary>A/B 分区升级</summary>
        AbPartition,
    }
}
