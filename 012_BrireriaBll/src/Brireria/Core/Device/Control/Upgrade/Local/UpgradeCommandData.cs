namespace Brireria.Core.Device.Control.Upgrade.Local
{
    /// <summary>
    /// 升级命令：设备上的升级包路径、校验值与升级方式
    /// </summary>
    public class UpgradeCommandData
    {
        public string filePath { get; set; }

        public string md5 { get; set; }

        public string version { get; set; }

        public bool isSystemPackage { get; set; }

        /// <summary>
        /// UpdateType 的名称
        /// </summary>
        public string updateType { get; set; }

        /// <summary>
        /// 降级
        /// </summary>
        public bool isDegrade { get; set; }

        /// <summary>
        /// PackageType 的名称，未指定为 null
        /// </summary>
        public string packageType { get; set; }

        public bool? startupAfterInstalled { get; set; }

        public bool? startupAfterBoot { get; set; }
    }
}
