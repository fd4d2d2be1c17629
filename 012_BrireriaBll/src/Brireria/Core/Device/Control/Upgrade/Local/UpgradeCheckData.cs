namespace Brireria.Core.Device.Control.Upgrade.Local
{
    /// <summary>
    /// 设备的升级可行性校验结果
    /// </summary>
    public class UpgradeCheckData
    {
        public int result { get; set; }
    }
}
